/*
 * Accumulates license usage samples into per-day records that keep, for each feature, its peak
 * number of simultaneous users and the time spans during which that peak was held, along with logs
 * of data gaps and errors. Add is the entry point. A sample carrying an exception, or an invalid
 * one, is recorded as an error and closes every open span. A valid sample is first checked for a
 * gap since the previous valid one; old days and old gap records are then pruned, and each feature
 * in the sample updates its entry for the sample's day. UsageOverTimeSaved converts these nested
 * classes to and from their saved form.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Pribedex.License.Data.UsageTracker
{
    public partial class UsageOverTime
    {
        /// <summary>
        /// Pruning runs at most once per this much sample time. Each run drops days and gap records
        /// older than DAYS_TO_KEEP_IN_LOG.
        /// </summary>
        static readonly TimeSpan CLEANUP_INTERVAL = TimeSpan.FromHours(4);
        static readonly TimeSpan DAYS_TO_KEEP_IN_LOG = TimeSpan.FromDays(196);

        public class User
        {
            public string Name { get; internal set; }
            public string Computer { get; internal set; }
            public string Version { get; internal set; }

            /// <summary>
            /// Users match only when name, computer and version are all equal, so the same person
            /// on another computer counts as a separate entry.
            /// </summary>
            internal bool IsSameAs(User rhs)
            {
                return Name == rhs.Name
                    && Computer == rhs.Computer
                    && Version == rhs.Version;
            }
        }
        public class Time
        {
            public int Hour;
            public int Minute;
            public int Second;

            public Time()
            {

            }
            public Time(DateTime t)
            {
                Hour = t.Hour;
                Minute = t.Minute;
                Second = t.Second;
            }

            public override string ToString()
            {
                return string.Format(
                    "{0:00}:{1:00}:{2:00}",
                    Hour,
                    Minute,
                    Second);
            }
        }
        public class DayInYear
        {
            public int Year;
            public int Month;
            public int Day;

            public DayInYear()
            {

            }

            public DayInYear(DateTime dt)
            {
                Year = dt.Year;
                Month = dt.Month;
                Day = dt.Day;
            }
            public override string ToString()
            {
                return string.Format(
                    "{0:0000}-{1:00}-{2:00}",
                    Year,
                    Month,
                    Day);
            }
        }
        /// <summary>
        /// One stretch of consecutive samples at the feature's peak count, from the first to the
        /// latest such sample, holding every distinct user seen during it.
        /// </summary>
        public class UsageSpan
        {
            public Time Start;
            public Time End;
            public List<User> Users { get; set; }

            public UsageSpan()
            {
                this.Users = new List<User>();
            }

            public UsageSpan(Time t)
            {
                this.Start = t;
                this.End = t;
                this.Users = new List<User>();
            }

            public UsageSpan(Time st, Time et)
            {
                this.Start = st;
                this.End = et;
                this.Users = new List<User>();
            }

            /// <summary>
            /// Linear scan. Users that match by IsSameAs are ignored, so a span's user list stays
            /// distinct as the span is extended.
            /// </summary>
            internal void AddUserIfMissing(User user)
            {
                foreach (User u in this.Users)
                {
                    if (u.IsSameAs(user))
                    {
                        return;
                    }
                }
                this.Users.Add(user);
            }
        }
        /// <summary>
        /// OpenIndex is the index in Spans of the span still being extended, or -1 when the next
        /// sample at the peak must start a new span. MaxNumberOfUsers is the peak count seen so far
        /// for this day.
        /// </summary>
        public class Feature
        {
            public string Name { get; internal set; }
            public int OpenIndex { get; set; }
            public int MaxNumberOfUsers { get; set; }
            public List<UsageSpan> Spans { get; set; }

            public Feature()
            {
                this.OpenIndex = -1;
                this.MaxNumberOfUsers = 0;
                this.Spans = new List<UsageSpan>();
            }

            /// <summary>
            /// Trace, starting from a peak of 0. A sample with 2 users raises the peak, clears old
            /// spans and opens span 0, and the second test then extends it to the same time.
            /// Another sample with 2 users extends span 0. A sample with 1 user closes it
            /// (OpenIndex -1). A later sample with 2 users opens span 1. A sample with 3 users
            /// discards both spans and starts again.
            /// </summary>
            public void Add(CurrentUsage.Feature f, DateTime t)
            {
                if (this.MaxNumberOfUsers < f.NumberOfUsers)
                {
                    this.MaxNumberOfUsers = f.NumberOfUsers;
                    this.Spans.Clear();
                    this.AddNewSpan(f, t);
                }

                // A zero count never opens a span, so a feature that was never used keeps an empty
                // span list.
                if (this.MaxNumberOfUsers == f.NumberOfUsers && f.NumberOfUsers > 0)
                {
                    if (this.OpenIndex >= 0)
                    {
                        UsageSpan span = this.Spans[this.OpenIndex];
                        span.End = new Time(t);

                        foreach (var u in f.Users)
                        {
                            span.AddUserIfMissing(C(u));
                        }
                    }
                    else if (this.OpenIndex < 0)
                    {
                        AddNewSpan(f, t);
                    }
                }
                else
                {
                    this.OpenIndex = -1;
                }
            }

            /// <summary>
            /// The new span starts at the sample time with End equal to Start and copies users
            /// without deduplication. Its index becomes OpenIndex.
            /// </summary>
            private void AddNewSpan(CurrentUsage.Feature f, DateTime t)
            {
                this.OpenIndex = this.Spans.Count;
                UsageSpan span = new UsageSpan(new Time(t));

                foreach (var u in f.Users)
                {
                    span.Users.Add(C(u));
                }

                this.Spans.Add(span);
            }
        }
        public class FeatureList
        {
            public DayInYear Date { get; internal set; }

            readonly Dictionary<string, Feature> dictionary = new Dictionary<string, Feature>();
            /// <summary>
            /// Both this lookup and the Features setter key entries by the lower-cased name, so
            /// names that differ only in case share one Feature. That Feature's Name keeps the
            /// casing passed when it was created.
            /// </summary>
            public Feature FindFeature(string f)
            {
                return dictionary.GetOrCreate(f.ToLower(), () => new Feature { Name = f });
            }

            public IEnumerable<Feature> Features
            {
                get
                {
                    foreach (var item in dictionary)
                    {
                        yield return item.Value;
                    }
                }
                // Replaces every entry. Dictionary.Add throws when two features share a
                // lower-cased name.
                set
                {
                    dictionary.Clear();
                    foreach (var f in value)
                    {
                        dictionary.Add(f.Name.ToLower(), f);
                    }
                }
            }

        }
        public class MissingError
        {
            public string Message { get; set; }
            public string Output { get; internal set; }
        }
        public class MissingData
        {
            public DateTime Start { get; internal set; }
            public DateTime End { get; internal set; }
            public MissingError[] Errors { get; set; }
        }
    }

    public partial class UsageOverTime
    {
        /// <summary>
        /// Drops every span but keeps the peak counts; with no span left, none is open.
        /// </summary>
        public void ReduceData()
        {
            foreach (KeyValuePair<string, FeatureList> fl in features)
            {
                foreach (var f in fl.Value.Features)
                {
                    f.Spans.Clear();
                    f.OpenIndex = -1;
                }
            }

        }

        static User C(CurrentUsage.User u)
        {
            return new User
            {
                Name = u.Name,
                Computer = u.Computer,
                Version = u.Version,
            };
        }

        public void AddShittyLogError(string message, string output)
        {
            this.Missing.Add(new MissingData
            {
                Start = DateTime.Now,
                End = DateTime.Now,
                Errors = new MissingError[]
                {
                    new MissingError
                    {
                        Message = message,
                        Output = output,
                    },
                },
            });
        }


        public UsageOverTime()
        {
            this.Missing = new List<MissingData>();
        }
        public List<MissingData> Missing { get; private set; }
        /// <summary>
        /// Keyed by day in GenerateFeatureKey format. Add creates entries and pruning removes old
        /// ones.
        /// </summary>
        public readonly Dictionary<string, FeatureList> features = new Dictionary<string, FeatureList>();
        /// <summary>
        /// Errors gathered since the last valid sample, keyed by message. When Add logs a gap, it
        /// moves them into a MissingData and then clears them.
        /// </summary>
        public Dictionary<string, MissingError> lastError = new Dictionary<string, MissingError>();

        /// <summary>
        /// With create false, only Get is used and no list is made. Otherwise GetOrCreate supplies
        /// a new FeatureList dated from dt.
        /// </summary>
        public FeatureList GetFeatureList(DateTime dt, bool create)
        {
            var key = GenerateFeatureKey(dt);
            if (create == false)
            {
                return features.Get(key);
            }

            return features.GetOrCreate(
                key,
                () =>
                {
                    return new FeatureList
                    {
                        Date = new DayInYear(dt),
                    };
                });
        }

        /// <summary>
        /// Four-digit year, two-digit month and two-digit day joined by hyphens, matching
        /// DayInYear.ToString for the same day.
        /// </summary>
        private static string GenerateFeatureKey(DateTime dt)
        {
            return string.Format(
                "{0:0000}-{1:00}-{2:00}",
                dt.Year,
                dt.Month,
                dt.Day);
        }

        /// <summary>
        /// Time of the last valid sample. Failed samples leave it unchanged, so a gap is measured
        /// from the last success.
        /// </summary>
        public DateTime? last;
        /// <summary>
        /// Sample time of the last pruning, null until the first valid sample.
        /// </summary>
        DateTime? lastCleanup;

        /// <summary>
        /// A gap longer than missingLimit between valid samples is logged as missing data with the
        /// errors gathered since then. Every failure closes all open spans, so usage never bridges
        /// a failure.
        /// </summary>
        public void Add(TrackedFeatures trackedFeatures, TimeSpan missingLimit)
        {
            // No parsed usage: an exception is logged and closes all spans, while blank output
            // without an exception is ignored entirely.
            if (trackedFeatures.Usage == null)
            {
                var e = trackedFeatures.Output.Error;

                if (e != null)
                {
                    this._AddLastError(new MissingError
                    {
                        Message = e.Message,
                    });
                    this.CloseAll();
                }
                return;
            }

            if (!trackedFeatures.Usage.Valid
            || !trackedFeatures.Usage.FoundPribedex)
            {
                this._AddLastError(new MissingError
                {
                    Output = trackedFeatures.Output.Stdout,
                    Message = "invalid output from lmutil or missing pribedex",
                });
                CloseAll();
                return;
            }

            // Example: the last valid sample was at 10:00, this one is at 10:20, and missingLimit
            // is 15 minutes. The 20-minute gap is logged as missing from 10:00 to 10:20 with the
            // gathered errors, which are then cleared. All spans close, so usage after the gap
            // starts new spans.
            if (last.HasValue
            && trackedFeatures.Time - last.Value > missingLimit)
            {
                this.Missing.Add(new MissingData
                {
                    Start = last.Value,
                    End = trackedFeatures.Time,
                    Errors = this.lastError.Values.ToArray(),
                });

                this.lastError.Clear();

                CloseAll();
            }
            last = trackedFeatures.Time;


            ClearUpOldFeaturesOrNot(trackedFeatures.Time);

            var featureList = GetFeatureList(trackedFeatures.Time, true);

            var features = trackedFeatures.Usage.Features;

            // Only features present in the sample are updated. An absent feature keeps its open
            // span until a failure or a gap closes it.
            foreach (var f in features)
            {
                featureList.FindFeature(f.Name).Add(f, trackedFeatures.Time);
            }
        }


        private void ClearUpOldFeaturesOrNot(DateTime time)
        {
            // Pruning happens on the first valid sample and then once CLEANUP_INTERVAL of sample
            // time has passed since the previous run.
            if (lastCleanup.HasValue)
            {
                if ((time - lastCleanup.Value).CompareTo(CLEANUP_INTERVAL) < 0)
                {
                    return;
                }
            }
            lastCleanup = time;
            RunClearupOldFeatures(time);
            RunClearupOldErrors(time);
        }

        private void RunClearupOldErrors(DateTime time)
        {
            // A record is removed only when both its start and its end are more than
            // DAYS_TO_KEEP_IN_LOG before time.
            this.Missing.RemoveAll(
                (m) =>
                {
                    return IsExpired(m.Start, time)
                    && IsExpired(m.End, time);
                });
        }

        private bool IsExpired(DateTime dt, DateTime now)
        {
            return (now - dt).CompareTo(DAYS_TO_KEEP_IN_LOG) > 0;
        }

        private void RunClearupOldFeatures(DateTime time)
        {
            var keep = new HashSet<string>();
            {
                var days = 0;
                // time minus time.AddDays(-days) is exactly that many days. So keys for 0 to 195
                // days back are kept, which is 196 days including the day of time.
                while ((time - time.AddDays(-days)).CompareTo(DAYS_TO_KEEP_IN_LOG) < 0)
                {
                    var d = time.AddDays(-days);
                    keep.Add(GenerateFeatureKey(d));
                    ++days;
                }
            }

            // Keys are copied to a list first, because removing entries while enumerating the
            // dictionary throws.
            var keys = this.features.Keys
                .Where(key => keep.Contains(key) == false)
                .ToList();

            foreach (var k in keys)
            {
                this.features.Remove(k);
            }
        }

        /// <summary>
        /// Spans and peaks stay as they are. Only the next sample at the peak is forced to open a
        /// new span.
        /// </summary>
        private void CloseAll()
        {
            foreach (KeyValuePair<string, FeatureList> fl in features)
            {
                foreach (var f in fl.Value.Features)
                {
                    f.OpenIndex = -1;
                }
            }
        }

        /// <summary>
        /// The first error with a given message is kept, and later ones with the same message are
        /// dropped.
        /// </summary>
        internal void _AddLastError(MissingError missingError)
        {
            var m = missingError.Message;
            if (lastError.ContainsKey(m) == false)
            {
                lastError.Add(m, missingError);
            }
        }
    }
}
