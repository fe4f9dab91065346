/*
 * Turns licence status text into a CurrentUsage object. The banner, the vendor section and the
 * floating-licence users are found by separate state flags that Parse keeps while it walks the
 * trimmed, non-empty lines in order. A usage line starts a new feature, and each user line that
 * follows a "floating license" line is attached to the most recent feature. Parse ends up with all
 * flags set even when matches fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pribedex.License.Data.UsageTracker
{
    /// <summary>
    /// Reads licence server status text line by line with a small state machine: skip until the
    /// detection banner, find the pribedex vendor under "Vendor daemon status", then collect
    /// features and their users until the next "License server status".
    /// </summary>
    public static class CurrentUsageParser
    {
        private static readonly Regex VENDOR_LINE = new Regex(@"(\w+):");
        /// <summary>
        /// Captures the feature name and the text inside the first parentheses. For "Users of f1:
        /// (Total of 5 licenses issued;  Total of 2 licenses in use)", group 1 is "f1" and group 2
        /// holds both totals.
        /// </summary>
        private static readonly Regex USAGE_LINE = new Regex(@"Users of ([^:]+):\s*\(([^)]+)");
        private static readonly Regex TOTAL_USAGE = new Regex(@"Total of (\d+) licenses? issued");
        /// <summary>
        /// Only the in-use total is parsed; the issued total is not stored.
        /// </summary>
        private static readonly Regex CURRENT_USAGE = new Regex(@"Total of (\d+) licenses? in use");
        /// <summary>
        /// "user1 pc7 pc7 (v2.0) (srv/27000 101), start Mon 3/14 9:05" gives name user1, computer
        /// pc7, display pc7, version 2.0, then 3, 14, 9 and 5 for month, day, hour and minute.
        /// </summary>
        private static readonly Regex USER_LINE = new Regex(@"
            # name
            (\S+)\s+
            # computer
            (\S+)\s+
            # display
            (\S+)\s*
            # version
            \(v([^)]+)\)
            # place marker after the next )
            [^)]+\)
            ,\s+
            start\s+
            # day name
            \S+\s+
            # month/day
            (\d+)\s*/\s*(\d+)\s+
            # hour:minute
            (\d+):(\d+)
            ", RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Never throws on unknown text; Valid is false when the banner never appears, and
        /// FoundPribedex is false when the vendor is absent.
        /// </summary>
        public static CurrentUsage Parse(string data)
        {
            CurrentUsage result = new CurrentUsage();

            CurrentUsage.Feature currentFeature = null;
            bool readingUsers = false;

            bool foundStart = false;
            bool foundVendors = false;
            bool foundPribedex = false;
            bool insidePribedex = false;

            foreach (string line in Lines(data))
            {
                // The banner line itself also goes through the checks below. Every line before it
                // is skipped.
                if (line.StartsWith("[Detecting lmgrd processes"))
                {
                    foundStart = true;
                }
                else if (!foundStart)
                {
                    continue;
                }

                if (!insidePribedex)
                {
                    if (line.StartsWith("Vendor daemon status"))
                    {
                        foundVendors = true;
                    }

                    else if (foundVendors)
                    {
                        // Only the first line containing "word:" after "Vendor daemon status" is
                        // examined. If that vendor is not pribedex, later vendors are ignored
                        // until another "Vendor daemon status" line appears.
                        var vendor = VENDOR_LINE.Match(line);
                        if (vendor.Success)
                        {
                            foundVendors = false;
                            if (vendor.Groups[1].Value == "pribedex")
                            {
                                insidePribedex = true;
                                foundPribedex = true;
                            }
                        }
                    }
                }
                else
                {
                    // The next server section ends the pribedex section. Users from other vendors
                    // are never collected.
                    if (line.StartsWith("License server status"))
                    {
                        insidePribedex = false;
                    }
                    else
                    {
                        Match usage = USAGE_LINE.Match(line);
                        if (usage.Success)
                        {
                            string feature = usage.Groups[1].Value;

                            // Splits the parenthesised totals on ';' and drops empty pieces. The
                            // last piece matching the in-use pattern wins; with the example above
                            // this gives 2.
                            string[] totals = usage.Groups[2].Value.Split(';').Select(x=>x.Trim()).Where(x=>x.Length > 0).ToArray();

                            int? currentUsage = null;
                            foreach (string total in totals)
                            {
                                Match current = CURRENT_USAGE.Match(total);
                                if (current.Success)
                                {
                                    currentUsage = int.Parse(current.Groups[1].Value);
                                }
                            }

                            // NumberOfUsers becomes -1 when no "in use" total was present.
                            currentFeature = new CurrentUsage.Feature {Name = feature, NumberOfUsers = currentUsage ?? -1};
                            result.Features.Add(currentFeature);
                        }

                        // The match is exact because lines are already trimmed. User lines are
                        // read only after this marker.
                        if (line == "floating license")
                        {
                            readingUsers = true;
                        }
                        else if (readingUsers)
                        {
                            Match user = USER_LINE.Match(line);
                            if (user.Success)
                            {
                                var groups = user.Groups;

                                var userData = new CurrentUsage.User()
                                {
                                    Name = groups[1].Value,
                                    Computer = groups[2].Value,
                                    Display = groups[3].Value,
                                    Version = groups[4].Value,
                                    StartMonth = int.Parse(groups[5].Value),
                                    StartDay = int.Parse(groups[6].Value),
                                    StartHour = int.Parse(groups[7].Value),
                                    StartMinute = int.Parse(groups[8].Value),
                                };

                                currentFeature.Users.Add(userData);
                            }
                            else
                            {
                                // The first line that is not a user line ends the user block.
                                // Users are only read again after the next "floating license"
                                // line.
                                readingUsers = false;
                            }
                        }
                    }
                }
            }


            // Valid only records that the banner was seen. A valid result can still lack pribedex
            // or have no features.
            result.Valid = foundStart;
            result.FoundPribedex = foundPribedex;
            return result;
        }

        private static IEnumerable<string> Lines(string data)
        {
            // Trims every line and drops blank ones, so "\r\n" endings and indentation never
            // affect the StartsWith or equality checks.
            return data.Split('\n').Select(line => line.Trim()).Where(t => !string.IsNullOrEmpty(t));
        }
    }
}
