using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Pribedex.License.AutoUpdater;
using Pribedex.License.Data;
using Pribedex.License.Data.UsageTracker;
using Xunit;

namespace Pribedex.Tests
{
    /// <summary>
    /// The jobs that run the Flexera tools (their stand-ins lmhostid and lmutil, built beside the
    /// assemblies) on the licence files in CommonPaths' folder.
    /// </summary>
    [Collection(CommonPathsCollection.Name)]
    public class FlexeraToolsTests
    {
        private const string ServerLicense =
            "SERVER this_host 001a2b3c4d5e 27000\n" +
            "VENDOR pribedex\n" +
            "USE_SERVER\n" +
            "FEATURE designer pribedex 4.0 31-dec-2030 5 SIGN=\"00 11\"\n" +
            "FEATURE viewer pribedex 4.0 31-dec-2030 10 \\\n\tSIGN=\"22 33\"\n";

        private static readonly string Checkouts = Path.Combine(Path.GetDirectoryName(CommonPaths.LicensePath), "checkouts.txt");

        /// <summary>
        /// The fixture is taken only so that Reset clears the shared files before each test.
        /// </summary>
        public FlexeraToolsTests(AutoUpdaterServer server)
        {
            server.Reset();
        }

        [Fact]
        public void TheMacAddressesAreThoseOfThisMachinesCardsAndTheAutomaticOnePrefersWifi()
        {
            // The expected cards are every non-loopback interface whose physical address has at
            // least one byte that isn't zero, kept in the order the system lists them.
            var cards = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Count(b => b != 0) > 0)
                .ToList();

            var macs = MacAddress.GetMacAddresses(true).ToList();

            Assert.NotEmpty(macs);
            // PhysicalAddress.ToString gives the hex digits without separators; after
            // lower-casing, these must equal the Mac values one by one and in the same order.
            Assert.Equal(cards.Select(n => n.GetPhysicalAddress().ToString().ToLower()), macs.Select(m => m.Mac));
            Assert.Equal(cards.Select(n => n.Name), macs.Select(m => m.Name));
            // The automatic choice is the first wireless card, or the first card if there is none.
            var automatic = macs.FirstOrDefault(m => m.Type == NetworkInterfaceType.Wireless80211) ?? macs[0];
            Assert.Equal(automatic.Mac, MacAddress.GetAutomaticMacAddressOrThrow().Mac);
            Assert.Equal(automatic.Mac, MacAddress.GetAutomaticMacAddressNoWarning().GetFlexeraCompatibleMac());
        }

        /// <summary>
        /// Runs MacAddress from a copy of License.Data beside an lmhostid that prints the given text.
        /// </summary>
        [Theory]
        [InlineData("lmhostid\n", false, "Invalid number of lines when calling lmhostid", null)]
        [InlineData("lmhostid\nhost ID \"001a2b3c4d5e\"\n", false, "The output of the call to lmhostid looks invalid", null)]
        [InlineData("lmhostid\nThe FlexNet host ID of this machine is \"ffffffff\"\n", true, "Teamed network adapters are not supported", null)]
        [InlineData("lmhostid\nThe FlexNet host ID of this machine is \"ffffffff\"\n", false, null, "")]
        [InlineData("lmhostid\nThe FlexNet host ID of this machine is \"ffffffff 001a2b3c4d5e\"\nuse one\n", true, null, "001a2b3c4d5e")]
        public void LmhostidOutputIsCheckedAndOnlyFfffffffWithWarnThrows(string output, bool warn, string error, string macs)
        {
            var dir = Path.GetDirectoryName(TempFile.Path("x"));
            var data = typeof(MacAddress).Assembly.Location;
            File.Copy(data, Path.Combine(dir, Path.GetFileName(data)));
            // The fake lmhostid.exe is a shell script made executable with chmod, so this theory
            // needs a Unix-like system with sh and printf.
            File.WriteAllText(Path.Combine(dir, "lmhostid.exe"), "#!/bin/sh\nprintf '" + output + "'\n");
            Assert.Equal(0, Pribedex.Core.Execute.ExecWait("chmod", "+x \"" + Path.Combine(dir, "lmhostid.exe") + "\"", Pribedex.Core.Execute.RunAs.CurrentUser));
            // LoadFile loads the copy as a separate assembly, and its types are not the test's own
            // MacAddress. That is why the method and the Mac field are reached by reflection.
            var copy = Assembly.LoadFile(Path.Combine(dir, Path.GetFileName(data)));
            var getMacAddresses = copy.GetType(typeof(MacAddress).FullName).GetMethod(nameof(MacAddress.GetMacAddresses));

            string found = null;
            // string.Join enumerates the result inside the lambda, so an exception is recorded
            // whether it happens during the call or during enumeration. If anything throws, found
            // stays null.
            var thrown = Record.Exception(() => found = string.Join(" ", ((IEnumerable)getMacAddresses.Invoke(null, new object[] { warn })).Cast<object>().Select(m => m.GetType().GetField("Mac").GetValue(m))));

            if (error == null)
            {
                Assert.Null(thrown);
            }
            else
            {
                // If nothing was thrown, the message is null and the StartsWith check fails. So
                // every row with an error requires an exception.
                Assert.StartsWith(error, thrown?.Message);
            }

            Assert.Equal(macs, found);
        }

        [Fact]
        public void RereadAsksLmutilAndAnswersItsFailureOrSuccess()
        {
            var failed = Client.RereadLicenseSeatsNow(() => false, e => { });

            Assert.Equal(RereadLicenseResponse.ResultStatus.Error, failed.Result);
            Assert.Contains("cannot find license file \"" + CommonPaths.LicensePath + "\"", failed.Error);

            File.WriteAllText(CommonPaths.LicensePath, ServerLicense);
            var reread = Client.RereadLicenseSeatsNow(() => false, e => { });

            Assert.Equal(RereadLicenseResponse.ResultStatus.Success, reread.Result);
            Assert.Null(reread.Error);
        }

        /// <summary>
        /// The usage tracker's work as UsageTrackerService joins it: Tracker runs lmstat, SyncedFile
        /// keeps the status and the usage history.
        /// </summary>
        [Fact]
        public void TheTrackerWritesTheStatusAndAddsToTheUsageHistory()
        {
            File.WriteAllText(CommonPaths.LicensePath, ServerLicense);
            File.WriteAllText(Checkouts, "designer bob pc1 2026-03-14 09:05\ndesigner alice pc2\nviewer bob pc1\n");
            // On Unix both separators are '/', so this creates a folder named C under the working
            // directory; on Windows it names the existing C: drive root.
            Directory.CreateDirectory("C" + Path.VolumeSeparatorChar + Path.DirectorySeparatorChar);
            var tracker = new Tracker { LmUtilPath = PathToFlexTool.LmUtil };
            // Before the tracker runs, the licence just written must count as a server licence.
            Assert.True(Flexera.IsServerLicense());

            tracker.ForceRunCheck();
            var usage = SyncedFile.LoadUsageOverTime();
            // The tracker's latest sample is added to the stored history with a 75-second gap
            // limit, then saved back.
            usage.Add(tracker.LatestTrackInformation, TimeSpan.FromSeconds(75));
            SyncedFile.SaveUsageOverTime(usage);

            var status = SyncedFile.LoadTrackerStatus();
            Assert.Null(status.Output.Error);
            Assert.True(status.Usage.Valid && status.Usage.FoundPribedex);
            Assert.Equal(new[] { "designer 2 bob,alice", "viewer 1 bob" },
                status.Usage.Features.Select(f => f.Name + " " + f.NumberOfUsers + " " + string.Join(",", f.Users.Select(u => u.Name))));
            Assert.Equal(new[] { 3, 14, 9, 5 }, new[] { status.Usage.Features[0].Users[0].StartMonth, status.Usage.Features[0].Users[0].StartDay, status.Usage.Features[0].Users[0].StartHour, status.Usage.Features[0].Users[0].StartMinute });
            // Reading the history back for the sample's own day gives designer a peak of 2 in one
            // span holding bob and alice.
            var today = SyncedFile.LoadUsageOverTime().GetFeatureList(tracker.LatestTrackInformation.Time, false);
            Assert.Equal(new[] { "designer 2 bob,alice", "viewer 1 bob" },
                today.Features.Select(f => f.Name + " " + f.MaxNumberOfUsers + " " + string.Join(",", f.Spans.Single().Users.Select(u => u.Name))));
        }

        [Fact]
        public void CustomBorrowHoursWriteOneLinePerFeatureAndFollowANewLicense()
        {
            File.WriteAllText(CommonPaths.LicensePath, ServerLicense);
            var opt = new FlexeraOptFile();
            // There is no option file yet, so the status starts as NoSettings.
            Assert.Equal(FlexeraOptFileStatus.NoSettings, opt.CustomSettings);

            opt.CustomSettings = FlexeraOptFileStatus.CustomSettingsFromPribedex;
            opt.Hours = 24;
            opt.Save();
            // The new licence adds a reader feature; UpdateExisting must rewrite the saved option
            // file to follow it.
            File.WriteAllText(CommonPaths.LicensePath, ServerLicense + "FEATURE reader pribedex 4.0 31-dec-2030 3 SIGN=0\n");
            FlexeraOptFile.UpdateExisting();

            var loaded = new FlexeraOptFile();
            Assert.Equal(FlexeraOptFileStatus.CustomSettingsFromPribedex, loaded.CustomSettings);
            Assert.Equal(24, loaded.Hours);
            // After comment and blank lines are dropped, each FEATURE in the licence gets one
            // MAX_BORROW_HOURS line with the saved 24, in licence order.
            Assert.Equal(new[] { "MAX_BORROW_HOURS designer 24", "MAX_BORROW_HOURS viewer 24", "MAX_BORROW_HOURS reader 24" },
                File.ReadAllLines(CommonPaths.PribedexOpt).Where(l => !l.StartsWith("#") && l.Length > 0));

            loaded.CustomSettings = FlexeraOptFileStatus.NoSettings;
            loaded.Save();
            // Saving NoSettings removes both the option file and its JSON companion.
            Assert.False(File.Exists(CommonPaths.PribedexOpt) || File.Exists(CommonPaths.PribedexOptJson));
        }
    }

    /// <summary>
    /// This class has no Collection attribute; its tests touch only in-memory data and TempFile
    /// paths.
    /// </summary>
    public class UsageTrackerRulesTests
    {
        /// <summary>
        /// T is 10:00 on a fixed day, and the samples are spaced in minutes after it.
        /// </summary>
        private static readonly DateTime T = new DateTime(2026, 12, 1, 10, 0, 0);

        [Fact]
        public void TheParserReadsOnlyPribedexFeaturesAndTheirUsers()
        {
            // Only the pribedex vendor's section counts, so drawing and eve are skipped. Alice's
            // line carries the display ":0" and a trailing ", 1 license", and bob's line ends in
            // "\r\n". Reader has no in-use total, which gives -1. The feature "later" follows a
            // second server status line and is not read.
            var usage = CurrentUsageParser.Parse(
                "lmutil\n[Detecting lmgrd processes...]\nLicense server status: 27000@host\n" +
                "Vendor daemon status (on host):\n  other: UP\nFeature usage info:\n" +
                "Users of drawing:  (Total of 9 licenses issued;  Total of 1 license in use)\n  floating license\n" +
                "    eve pc9 pc9 (v1.0) (host/27000 1), start Mon 1/2 3:04\n" +
                "Vendor daemon status (on host):\n  pribedex: UP\nFeature usage info:\n" +
                "Users of designer:  (Total of 5 licenses issued;  Total of 2 licenses in use)\n" +
                "  \"designer\" v4.0, vendor: pribedex\n  floating license\n" +
                "    bob pc1 pc1 (v4.0) (host/27000 101), start Sat 3/14 9:05\r\n" +
                "    alice pc2 :0 (v4.0) (host/27000 102), start Sun 12/13 21:41, 1 license\n" +
                "Users of viewer:  (Total of 10 licenses issued;  Total of 0 licenses in use)\n" +
                "Users of reader:  (Total of 3 licenses issued)\n" +
                "License server status: 27001@other\nUsers of later:  (Total of 1 license in use)\n");

            Assert.True(usage.Valid && usage.FoundPribedex);
            Assert.Equal(new[] { "designer 2", "viewer 0", "reader -1" }, usage.Features.Select(f => f.Name + " " + f.NumberOfUsers));
            var alice = usage.Features[0].Users[1];
            Assert.Equal("alice pc2 :0 4.0 12/13 21:41", $"{alice.Name} {alice.Computer} {alice.Display} {alice.Version} {alice.StartMonth}/{alice.StartDay} {alice.StartHour}:{alice.StartMinute:00}");
            Assert.Equal(2, usage.Features[0].Users.Count);
        }

        [Fact]
        public void TextWithoutTheBannerIsInvalid()
        {
            // Without the "[Detecting lmgrd processes...]" banner the whole text is rejected, and
            // nothing else in it is read.
            var usage = CurrentUsageParser.Parse("Vendor daemon status (on host):\n  pribedex: UP\nUsers of designer:  (Total of 5 licenses issued;  Total of 2 licenses in use)\n");

            Assert.False(usage.Valid);
            Assert.False(usage.FoundPribedex);
            Assert.Empty(usage.Features);
        }

        [Fact]
        public void ANewPeakStartsOverAndAnEqualCountExtendsTheOpenSpan()
        {
            var usage = new UsageOverTime();

            // Trace: 10:00 bob is one user. 10:01 bob and alice is a new peak of 2, so the history
            // starts over with a span at 10:01. 10:02 alice and eve is also 2 users, so the open
            // span extends to 10:02 and adds eve.
            usage.Add(Sample(T, "bob"), TimeSpan.FromMinutes(2));
            usage.Add(Sample(T.AddMinutes(1), "bob", "alice"), TimeSpan.FromMinutes(2));
            usage.Add(Sample(T.AddMinutes(2), "alice", "eve"), TimeSpan.FromMinutes(2));

            // Looking up "Designer" still finds the lower-case feature.
            var designer = usage.GetFeatureList(T, false).FindFeature("Designer");
            Assert.Equal(2, designer.MaxNumberOfUsers);
            var span = Assert.Single(designer.Spans);
            Assert.Equal("10:01:00-10:02:00 bob,alice,eve", $"{span.Start}-{span.End} {string.Join(",", span.Users.Select(u => u.Name))}");
            Assert.Equal(0, designer.OpenIndex);
            // The next day has no samples, so it has no list.
            Assert.Null(usage.GetFeatureList(T.AddDays(1), false));

            // Reduced data keeps the peak, and the next sample at it opens a new span.
            usage.ReduceData();
            usage.Add(Sample(T.AddMinutes(3), "alice", "eve"), TimeSpan.FromMinutes(2));
            // Only the span from 10:03 remains: the one from before ReduceData is gone, while the
            // same feature object keeps receiving samples.
            Assert.Equal("10:03:00", Assert.Single(designer.Spans).Start.ToString());
        }

        [Fact]
        public void AFailureClosesTheSpansAndAGapOverTheLimitIsMissingData()
        {
            var usage = new UsageOverTime();
            usage.Add(Sample(T, "bob"), TimeSpan.FromMinutes(2));

            // The failed run at 10:01 closes the open span, so OpenIndex becomes -1.
            usage.Add(new TrackedFeatures { Time = T.AddMinutes(1), Output = new Cmd.Output { Error = new Exception("lmutil not found") } }, TimeSpan.FromMinutes(2));
            var designer = usage.GetFeatureList(T, false).FindFeature("designer");
            Assert.Equal(-1, designer.OpenIndex);

            usage.Add(Sample(T.AddMinutes(2), "bob"), TimeSpan.FromMinutes(2));
            Assert.Equal(2, designer.Spans.Count);
            // The gap from 10:01 to 10:02 is within the 2-minute limit, so nothing counts as
            // missing.
            Assert.Empty(usage.Missing);

            usage.Add(Sample(T.AddMinutes(5), "bob"), TimeSpan.FromMinutes(2));
            var missing = Assert.Single(usage.Missing);
            // From 10:02 to 10:05 is 3 minutes, over the limit, so that time is missing data. It
            // carries the earlier lmutil error, and bob's sample opens a third span.
            Assert.Equal(new[] { T.AddMinutes(2), T.AddMinutes(5) }, new[] { missing.Start, missing.End });
            Assert.Equal("lmutil not found", Assert.Single(missing.Errors).Message);
            Assert.Equal(3, designer.Spans.Count);
        }

        [Fact]
        public void ADumpListsTheItemsOfAListOfStrings()
        {
            Assert.EndsWith(": Names=[1: String: Empty=<empty>, Length=2]", Reflect.ToString(new { Names = new[] { "ab" }.ToList() }));
        }

        [Fact]
        public void AHandEditedUsageFileLoadsAsDamaged()
        {
            var path = TempFile.Path("usage.json");
            var usage = new UsageOverTime();
            usage.Add(Sample(T, "bob"), TimeSpan.FromMinutes(2));
            UsageOverTimeSaved.Save(usage, path);
            Assert.Equal(1, UsageOverTimeSaved.Load(path).GetFeatureList(T, false).FindFeature("designer").MaxNumberOfUsers);

            // Changing the stored count from 1 to 9 makes Load treat the file as damaged: it drops
            // every feature and records one missing entry with that message.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"current\": 1", "\"current\": 9"));
            var loaded = UsageOverTimeSaved.Load(path);

            Assert.Empty(loaded.features);
            Assert.Equal("file damaged or changed", Assert.Single(Assert.Single(loaded.Missing).Errors).Message);
        }

        /// <summary>
        /// Sample builds lmstat text with the banner and a designer section whose in-use count
        /// equals the number of users. The Output has no Error, so it counts as a successful run.
        /// </summary>
        private static TrackedFeatures Sample(DateTime time, params string[] users)
        {
            var usage = CurrentUsageParser.Parse(
                "[Detecting lmgrd processes...]\nVendor daemon status (on host):\npribedex: UP\n" +
                $"Users of designer:  (Total of 5 licenses issued;  Total of {users.Length} licenses in use)\nfloating license\n" +
                string.Concat(users.Select(u => $"{u} pc pc (v4.0) (host/27000 1), start Mon 12/1 10:00\n")));
            return new TrackedFeatures { Time = time, Output = new Cmd.Output { Stdout = "" }, Usage = usage };
        }
    }
}
