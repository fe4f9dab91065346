/*
 * Round-trip tests for two settings classes: each test fills a settings object, writes it to a
 * fresh temp file with Save, reads that file into a new instance with Load, and asserts that every
 * assigned property came back unchanged. TempFile supplies the path for each file.
 */
using System;
using System.IO;
using Pribedex.Core;
using Xunit;

namespace Pribedex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LogicSettingsSaveThenLoadKeepsEveryValue()
        {
            // Each call yields its own folder, so the two tests and repeated runs never read each
            // other's file.
            var path = TempFile.Path("logic-settings.xml");
            var saved = new QualeTec.Logic.Settings
            {
                CustomInstallDirectory = "/opt/apps",
                HasCustomInstallDirectory = true,
                PreferredPlatform = SystemInformation.Platform.X86,
                Update = QualeTec.Logic.UpdateType.DownloadOnly,
                DownloadOnly = true,
                DownloadDirectory = "/srv/downloads",
                CheckForAppUpdates = false,
                MinimizeToTray = false,
            };
            saved.Save(path);

            // Loading into a separate new instance makes the asserts check what was read from the
            // file, not values left on the saved object.
            var loaded = new QualeTec.Logic.Settings();
            loaded.Load(path);

            Assert.Equal("/opt/apps", loaded.CustomInstallDirectory);
            Assert.True(loaded.HasCustomInstallDirectory);
            Assert.Equal(SystemInformation.Platform.X86, loaded.PreferredPlatform);
            Assert.Equal(QualeTec.Logic.UpdateType.DownloadOnly, loaded.Update);
            Assert.True(loaded.DownloadOnly);
            Assert.Equal("/srv/downloads", loaded.DownloadDirectory);
            Assert.False(loaded.CheckForAppUpdates);
            Assert.False(loaded.MinimizeToTray);
        }

        [Fact]
        public void CoreSettingsSaveThenLoadKeepsEveryValue()
        {
            var path = TempFile.Path("core-settings.xml");
            // The unqualified Settings type also carries the two URLs and the auto-update flags,
            // so this test checks those as well.
            var saved = new Settings
            {
                RootUrl = "http://127.0.0.1:1/root/",
                DownloadUrl = "http://127.0.0.1:1/files/",
                CustomInstallDirectory = "/opt/apps",
                HasCustomInstallDirectory = true,
                PreferredPlatform = SystemInformation.Platform.X64,
                AutoUpdateSelf = false,
                IncludeBetaInAutoUpdate = true,
                DownloadOnly = true,
                DownloadDirectory = "/srv/downloads",
                CheckForAppUpdates = false,
                MinimizeToTray = false,
            };
            saved.Save(path);

            var loaded = new Settings();
            loaded.Load(path);

            // The URLs are compared as exact strings, so a load that trims or rewrites them, even
            // just the trailing slash, fails here.
            Assert.Equal("http://127.0.0.1:1/root/", loaded.RootUrl);
            Assert.Equal("http://127.0.0.1:1/files/", loaded.DownloadUrl);
            Assert.Equal("/opt/apps", loaded.CustomInstallDirectory);
            Assert.True(loaded.HasCustomInstallDirectory);
            Assert.Equal(SystemInformation.Platform.X64, loaded.PreferredPlatform);
            Assert.False(loaded.AutoUpdateSelf);
            Assert.True(loaded.IncludeBetaInAutoUpdate);
            Assert.True(loaded.DownloadOnly);
            Assert.Equal("/srv/downloads", loaded.DownloadDirectory);
            Assert.False(loaded.CheckForAppUpdates);
            Assert.False(loaded.MinimizeToTray);
        }
    }

    internal static class TempFile
    {
        /// <summary>
        /// A path in a new empty folder under the system's temp folder.
        /// </summary>
        public static string Path(string name)
        {
            // The "N" format writes the GUID as 32 hex digits with no hyphens, which keeps the
            // folder name short and free of separators.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pribedex-tests", Guid.NewGuid().ToString("N"));
            // CreateDirectory also creates the shared "pribedex-tests" parent, and it does not
            // fail when that parent already exists.
            Directory.CreateDirectory(dir);
            // Only the path is returned and no file is created, so Save must create the file
            // itself.
            return System.IO.Path.Combine(dir, name);
        }
    }
}
