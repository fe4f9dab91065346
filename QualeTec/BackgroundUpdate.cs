using System;
using System.IO;
using System.Linq;
using Pribedex.Core;
using QualeTec.Logic;
using Version = QualeTec.Logic.Version;

namespace QualeTec
{
    /// <summary>
    /// QualeTec's own update. Unless the update mode is DoNothing, it reads the catalogue off the UI
    /// thread, and when the catalogue's QualeTec app has a newer published version than this
    /// build, downloads it into the views' UpdatePath with the logic's download-only install. The
    /// window then gets the message and the "install:&lt;file&gt;" URL that its RunUpdate runs.
    /// </summary>
    public class BackgroundUpdate
    {
        /// <summary>
        /// The id of QualeTec's app in the catalogue.
        /// </summary>
        private const string AppId = "QualeTec";

        private readonly MainWindow window;

        private bool isRunning;

        /// <summary>
        /// Starts the first check.
        /// </summary>
        public BackgroundUpdate(MainWindow window)
        {
            this.window = window;
            StartUpdateIfRequested();
        }

        /// <summary>
        /// Starts a check unless one is running, the window has no backend or updates are off.
        /// Failures are logged; the next call tries again.
        /// </summary>
        public void StartUpdateIfRequested()
        {
            var backend = window.Backend;
            if (isRunning || backend == null || backend.Settings.Update == UpdateType.DoNothing)
            {
                return;
            }

            var settings = backend.Settings.Internal.CreateCopy();
            settings.DownloadOnly = true;
            settings.DownloadDirectory = backend.Settings.UpdatePath.Create().Directory;
            settings.PreferredPlatform = settings.Platform;

            isRunning = true;
            BackgroundCall.Run(settings, DownloadNewerVersion, OnDownloaded, OnFailed);
        }

        /// <summary>
        /// Returns the downloaded installer's path, or null when there is nothing newer to get.
        /// </summary>
        private static string DownloadNewerVersion(Logic.Settings settings)
        {
            var catalogue = new Logic.Backend();
            catalogue.Refresh(settings);

            var app = catalogue.Families.SelectMany(family => family.Applications).FirstOrDefault(a => a.Id == AppId);
            var version = app?.PublishedVersions.FirstOrDefault();
            if (version == null || !IsNewerThanThisBuild(version))
            {
                return null;
            }

            var installType = version.ListInstallTypes(settings.Platform).FirstOrDefault();
            var command = installType == null ? null : version.GetInstallCommandsForTypeAndPlatform(settings.Platform, installType).FirstOrDefault();
            if (command == null)
            {
                return null;
            }

            catalogue.Install(settings, version, (text, progress, v) => { }, installType, new TriggerArgs { IsUpdate = true });

            // Where the download-only install puts the file.
            return version.SuggestDownloadOnlyFileName(settings, false).SimpleFile(Path.GetFileName(command.Path));
        }

        private static bool IsNewerThanThisBuild(Version version)
        {
            int major, minor, revision;
            Version.SmartParse(Logic.GeneratedData.Version, out major, out minor, out revision);
            if (version.Major != major)
            {
                return version.Major > major;
            }

            return version.Minor != minor ? version.Minor > minor : version.Revision > revision;
        }

        private void OnDownloaded(string file)
        {
            isRunning = false;
            if (file == null)
            {
                return;
            }

            window.SetMessage("A new version of QualeTec has been downloaded, click here to update.", "install:" + file);
            window.ShowUpgradeMessage("QualeTec update", "A new version of QualeTec has been downloaded.");
        }

        private void OnFailed(Exception ex)
        {
            isRunning = false;
            Logger.Log("QualeTec update failed: " + ExceptionUtil.GenerateString(ex));
        }
    }
}
