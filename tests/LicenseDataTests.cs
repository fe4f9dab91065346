/*
 * These tests round-trip LicenseSettings through XML and LicenseUpdateLog through both JSON and
 * XML in temp files, and check the error text for a missing settings file. They also check which
 * MAC strings MacAddress accepts as valid.
 */
using System;
using Pribedex.License.Data;
using Xunit;

namespace Pribedex.Tests
{
    public class LicenseDataTests
    {
        [Fact]
        public void LicenseSettingsXmlRoundTripNormalisesTheMac()
        {
            var path = TempFile.Path("settings.xml");
            // The MAC is given in upper case with dashes, and loading returns it as lower-case hex
            // without separators. OptServerPort is left unset, so it must load back as null.
            var saved = new LicenseSettings
            {
                AutoUpdateLicense = false,
                ServerUrl = "http://127.0.0.1:1/",
                LicenseName = "site-licence",
                MacAddress = "00-1A-2B-3C-4D-5E",
                MacName = "eth0",
                OptHost = "licence-host",
                RunUsageTracker = false,
                UploadToPribedex = false,
            };
            string error;
            saved.SaveXml(path, out error);
            Assert.Null(error);

            var loaded = LicenseSettings.LoadXml(path, out error);

            Assert.Null(error);
            Assert.False(loaded.AutoUpdateLicense);
            Assert.Equal("http://127.0.0.1:1/", loaded.ServerUrl);
            Assert.Equal("site-licence", loaded.LicenseName);
            Assert.Equal("001a2b3c4d5e", loaded.MacAddress);
            Assert.Equal("eth0", loaded.MacName);
            Assert.Equal("licence-host", loaded.OptHost);
            Assert.Null(loaded.OptServerPort);
            Assert.False(loaded.RunUsageTracker);
            Assert.False(loaded.UploadToPribedex);
        }

        [Fact]
        public void LicenseSettingsWithoutAMacLoadBack()
        {
            var path = TempFile.Path("settings.xml");
            string error;
            // A default LicenseSettings saves and loads without error, and its MAC comes back as
            // an empty string, not null.
            new LicenseSettings().SaveXml(path, out error);

            var loaded = LicenseSettings.LoadXml(path, out error);

            Assert.Null(error);
            Assert.Equal(string.Empty, loaded.MacAddress);
        }

        /// <summary>
        /// Only exactly six groups are valid; a seventh group or an extra leading character makes
        /// the MAC invalid.
        /// </summary>
        [Theory]
        [InlineData("00-1A-2B-3C-4D-5E", true)]
        [InlineData("00-1A-2B-3C-4D-5E-6F", false)]
        [InlineData("x00:1a:2b:3c:4d:5e", false)]
        public void MacIsValidOnlyForAWholeAddress(string mac, bool valid)
        {
            Assert.Equal(valid, new MacAddress { Mac = mac }.MacIsValid);
        }

        [Fact]
        public void LicenseSettingsFromAMissingFileGivesTheError()
        {
            var path = TempFile.Path("missing.xml");
            string error;

            Assert.Null(LicenseSettings.LoadXml(path, out error));
            // The message quotes the path, and it contains the "doesn't exist" text that
            // GetLicenseSeat passes on when no settings are saved.
            Assert.Equal($"\"{path}\" doesn't exist", error);
        }

        /// <summary>
        /// The same log is saved once under a .json name and once under a .xml name, and every
        /// field, including the three dates, must load back equal.
        /// </summary>
        [Theory]
        [InlineData("log.json")]
        [InlineData("log.xml")]
        public void LicenseUpdateLogRoundTrip(string name)
        {
            var path = TempFile.Path(name);
            var saved = new LicenseUpdateLog
            {
                IsLocal = true,
                LastError = "refused",
                LastUpdatedDate = new DateTime(2026, 12, 1, 10, 0, 0),
                LicenseExpirationDate = new DateTime(2027, 6, 30),
                ScheduledUpdateDate = new DateTime(2026, 12, 8, 10, 0, 0),
            };
            string error;
            saved.SaveToXmlOrJson(path, out error);
            Assert.Null(error);

            var loaded = LicenseUpdateLog.LoadFromXmlOrJson(path, out error);

            Assert.Null(error);
            Assert.True(loaded.IsLocal);
            Assert.Equal("refused", loaded.LastError);
            Assert.Equal(saved.LastUpdatedDate, loaded.LastUpdatedDate);
            Assert.Equal(saved.LicenseExpirationDate, loaded.LicenseExpirationDate);
            Assert.Equal(saved.ScheduledUpdateDate, loaded.ScheduledUpdateDate);
        }
    }
}
