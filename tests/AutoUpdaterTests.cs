using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Pribedex.License.AutoUpdater;
using Pribedex.License.Data;
using Stubs.LicenseServer;
using Xunit;

namespace Pribedex.Tests
{
    /// <summary>
    /// Tests that use the licence files in CommonPaths' folder run one at a time in this collection.
    /// </summary>
    [CollectionDefinition(Name)]
    public class CommonPathsCollection : ICollectionFixture<AutoUpdaterServer>
    {
        public const string Name = "CommonPaths";
    }

    /// <summary>
    /// The service as Runner joins it, on the pipe in the tests' own temp folder (test.runsettings),
    /// with the licence-server stand-in on a free 127.0.0.1 port. The licence settings and update
    /// log found before are put back afterwards.
    /// </summary>
    public sealed class AutoUpdaterServer : IDisposable
    {
        private static readonly string[] Files =
        {
            CommonPaths.SettingsXml, CommonPaths.UpdateLogJsonOrXml, CommonPaths.LicensePath, CommonPaths.PathToTrackFile,
            CommonPaths.PathToTrackedFeatures, CommonPaths.PribedexOpt, CommonPaths.PribedexOptJson,
            Path.Combine(Path.GetDirectoryName(CommonPaths.LicensePath), "checkouts.txt"),
        };
        private readonly string backup = TempFile.Path("backup");
        private readonly LicenseServer licenseServer;
        public readonly Runner Runner = new Runner();

        public AutoUpdaterServer()
        {
            Directory.CreateDirectory(this.backup);
            foreach (var file in Files)
            {
                if (File.Exists(file))
                {
                    // Only the file name is kept in the backup, so Dispose moves each file back
                    // into SettingsXml's folder.
                    File.Move(file, Path.Combine(this.backup, Path.GetFileName(file)));
                }
            }

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            this.ServerUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            this.licenseServer = new LicenseServer(this.ServerUrl);
            this.licenseServer.Start();
            this.Runner.Start();
        }

        public string ServerUrl { get; }

        public void Dispose()
        {
            // Reset must run before the restore: File.Move throws if the destination exists, so a
            // file left behind by a test would block putting its backup back.
            this.Runner.Stop();
            this.licenseServer.Dispose();
            this.Reset();
            foreach (var file in Directory.GetFiles(this.backup))
            {
                File.Move(file, Path.Combine(Path.GetDirectoryName(CommonPaths.SettingsXml), Path.GetFileName(file)));
            }
        }

        public void Reset()
        {
            foreach (var file in Files)
            {
                // File.Delete does nothing for a missing file, so Reset works whatever subset of
                // the files a test created.
                File.Delete(file);
            }
        }

        /// <summary>
        /// Saves a seat that the service updates only when asked.
        /// </summary>
        public LicenseSettings SaveSeat()
        {
            var settings = this.Seat();
            string error;
            settings.SaveXml(CommonPaths.SettingsXml, out error);
            Assert.Null(error);
            return settings;
        }

        public LicenseSettings Seat()
        {
            return new LicenseSettings
            {
                AutoUpdateLicense = false,
                ServerUrl = this.ServerUrl,
                LicenseName = "site:12-34",
                MacAddress = "001a2b3c4d5e",
                MacName = "eth0",
            };
        }
    }

    [Collection(CommonPathsCollection.Name)]
    public class AutoUpdaterTests
    {
        private const string Refused = "refused by the licence server stand-in";
        private readonly AutoUpdaterServer server;

        public AutoUpdaterTests(AutoUpdaterServer server)
        {
            this.server = server;
            // xUnit creates a new instance of the class for each test, so this Reset runs before
            // every test.
            server.Reset();
        }

        [Fact]
        public void GetLicenseSeatAnswersTheSavedSettingsAndLogOrTheMissingFile()
        {
            // With no settings file saved, the seat answers the loader's "doesn't exist" error
            // instead of settings.
            Assert.Contains("doesn't exist", Client.GetLicenseSeat(No, Ignore).Error);

            this.server.SaveSeat();
            string error;
            // An update log is saved too, so the test can check that the seat returns the log
            // together with the settings.
            new LicenseUpdateLog { LastError = "earlier error" }.SaveToXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out error);
            var seat = Client.GetLicenseSeat(No, Ignore);

            Assert.Null(seat.Error);
            Assert.Equal("site:12-34", seat.LicenseSettings.LicenseName);
            Assert.Equal(this.server.ServerUrl, seat.LicenseSettings.ServerUrl);
            Assert.Equal("earlier error", seat.LicenseUpdateLog.LastError);
        }

        [Fact]
        public void UpdateSettingsSavesTheSettingsAndUpdatesTheSeat()
        {
            // The settings are written even though the server refuses them. The refusal is stored
            // as the log's LastError, and a new update is scheduled for a later time.
            var answer = Client.UpdateSettings(this.server.Seat(), No, Ignore);

            Assert.Equal(UpdateSettingsResponse.ResultStatus.Error, answer.Result);
            Assert.StartsWith(Refused, answer.Error);
            string error;
            Assert.Equal("site:12-34", LicenseSettings.LoadXml(CommonPaths.SettingsXml, out error).LicenseName);
            var log = LicenseUpdateLog.LoadFromXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out error);
            Assert.Equal(answer.Error, log.LastError);
            Assert.True(log.ScheduledUpdateDate > DateTime.Now);
        }

        [Fact]
        public void CertifyComputerRefusedByTheServerSavesNothing()
        {
            // A refused certification must leave no settings file and no licence file behind. The
            // error names the /certify request.
            var answer = Client.CertifyComputer(this.server.Seat(), "AB12C-00000-ZZZZZ-9a9a9", No, Ignore);

            Assert.Equal(CertificationResponse.ResultStatus.Error, answer.Result);
            Assert.StartsWith(Refused, answer.Error);
            Assert.Contains("/certify", answer.Error);
            Assert.False(File.Exists(CommonPaths.SettingsXml));
            Assert.False(File.Exists(CommonPaths.LicensePath));
        }

        [Fact]
        public void UpdateLicenseSeatsNowWithoutASeatSaysSo()
        {
            var answer = Client.UpdateLicenseSeatsNow(No, Ignore);

            Assert.Equal(UpdateLicenseResponse.ResultStatus.Error, answer.Result);
            Assert.Equal("No license configured", answer.Error);
        }

        [Fact]
        public void UpdateLicenseSeatsNowAsksTheServerAndLogsItsAnswer()
        {
            this.server.SaveSeat();

            var answer = Client.UpdateLicenseSeatsNow(No, Ignore);

            Assert.Equal(UpdateLicenseResponse.ResultStatus.Error, answer.Result);
            Assert.StartsWith(Refused, answer.Error);
            Assert.Contains("/license", answer.Error);
            string error;
            Assert.Equal(answer.Error, LicenseUpdateLog.LoadFromXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out error).LastError);
        }

        [Fact]
        public void ARequestWithNoKnownPartIsAnsweredUnknownAlsoWhenItArrivesInPieces()
        {
            using (var pipe = new NamedPipeClientStream(".", "pribedex_autoupdater_communication_service", PipeDirection.InOut))
            {
                // Connect gives up after 1000 ms if the service is not listening.
                pipe.Connect(1000);
                // "{}" in UTF-16 after its two-byte length, the "}" sent a moment later.
                pipe.Write(new byte[] { 0, 4, (byte)'{', 0 }, 0, 4);
                pipe.Flush();
                // The pause lets the service read the incomplete message before the closing "}"
                // arrives, so it has to wait for the rest.
                Thread.Sleep(200);
                pipe.Write(new byte[] { (byte)'}', 0 }, 0, 2);

                Assert.Equal("unknown request type", Serializer.Deserialize<Response>(new StreamString(pipe).ReadString()).ErrorResponse);
            }
        }

        [Fact]
        public void StoppingTheRunnerEndsThePipeService()
        {
            // The pipe must be gone after Stop, so a 100 ms Connect throws. The finally block
            // restarts the Runner because the fixture, and with it the running service, is shared
            // by the later tests.
            this.server.Runner.Stop();
            try
            {
                using (var pipe = new NamedPipeClientStream(".", "pribedex_autoupdater_communication_service", PipeDirection.InOut))
                {
                    Assert.ThrowsAny<Exception>(() => pipe.Connect(100));
                }
            }
            finally
            {
                this.server.Runner.Start();
            }
        }

        /// <summary>
        /// Cases: automatic with no date set is due; automatic with yesterday's date is due;
        /// automatic with tomorrow's date is not due; not automatic with a past date is not due.
        /// The second assert shows that without a log the answer equals AutoUpdateLicense.
        /// </summary>
        [Theory]
        [InlineData(true, null, true)]
        [InlineData(true, -1, true)]
        [InlineData(true, 1, false)]
        [InlineData(false, -1, false)]
        public void AnUpdateIsDueWhenAutomaticAndTheScheduledDateHasPassedOrWasNeverSet(bool automatic, int? scheduledInDays, bool due)
        {
            var now = new DateTime(2026, 12, 1);
            var settings = new LicenseSettings { AutoUpdateLicense = automatic };
            // AddDays needs a number, so the null case first adds 0 days and then clears the date.
            var log = new LicenseUpdateLog { ScheduledUpdateDate = now.AddDays(scheduledInDays ?? 0) };
            if (scheduledInDays == null)
            {
                log.ScheduledUpdateDate = null;
            }

            Assert.Equal(due, AutoUpdaterService.IsUpdateDue(settings, log, now));
            Assert.Equal(automatic, AutoUpdaterService.IsUpdateDue(settings, null, now));
        }

        [Fact]
        public void TheHashCheckFailsForAnotherBuild()
        {
            // The hash of this build is accepted and a different value is refused.
            Assert.True(HashValidator.IsValid(Pribedex.License.Data.GeneratedData.BuildHash));
            Assert.False(HashValidator.IsValid("0000000000000000000000000000000000000000"));
        }

        /// <summary>
        /// No and Ignore are the two callbacks every Client call takes here: one always answers
        /// false, the other drops any exception it is given.
        /// </summary>
        private static bool No()
        {
            return false;
        }

        private static void Ignore(Exception e)
        {
        }
    }
}
