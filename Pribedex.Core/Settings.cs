using System.Xml;
using System;
using System.IO;

namespace Pribedex.Core
{
    /// <summary>
    /// Class for handling settings.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The autoUpdateSelf.
        /// </summary>
        private bool autoUpdateSelf;

        /// <summary>
        /// The checkForAppUpdates.
        /// </summary>
        private bool checkForAppUpdates;

        /// <summary>
        /// The customInstallDirectory.
        /// </summary>
        private string customInstallDirectory;

        /// <summary>
        /// The downloadDirectory.
        /// </summary>
        private string downloadDirectory;

        /// <summary>
        /// The downloadOnly.
        /// </summary>
        private bool downloadOnly;

        /// <summary>
        /// The downloadUrl.
        /// </summary>
        private string downloadUrl;

        /// <summary>
        /// The hasCustomInstallDirectory.
        /// </summary>
        private bool hasCustomInstallDirectory;

        /// <summary>
        /// The includeBetaInAutoUpdate.
        /// </summary>
        private bool includeBetaInAutoUpdate;

        /// <summary>
        /// The minimizeToTray.
        /// </summary>
        private bool minimizeToTray;

        /// <summary>
        /// The preferredPlatform.
        /// </summary>
        private SystemInformation.Platform preferredPlatform;

        /// <summary>
        /// The rootUrl.
        /// </summary>
        private string rootUrl;

        /// <summary>
        /// Initializes a new instance of the <see cref="Settings"/> class.
        /// </summary>
        public Settings()
        {
            // These defaults stay in effect for any value that is not overwritten later.
            // CreateCopy also starts from them before it copies every setting across.
            RootUrl = "https://download.installer.example/Installer/";

            DownloadUrl = "https://static.installer.example/";

            HasCustomInstallDirectory = false;
            // Built from the Program Files folder each time a Settings instance is constructed.
            CustomInstallDirectory =
                new PathBuilder(Environment.SpecialFolder.ProgramFiles).Directories("PribeDex").Directory;

            // Unknown means no preference, so Platform falls back to the detected OS platform.
            PreferredPlatform = SystemInformation.Platform.Unknown;

            AutoUpdateSelf = true;
            IncludeBetaInAutoUpdate = false;

            DownloadOnly = false;
            DownloadDirectory = string.Empty;

            CheckForAppUpdates = true;

            this.minimizeToTray = true;
        }

        /// <summary>
        /// Gets the LogFolder.
        /// </summary>
        public static PathBuilder LogFolder =>
            new PathBuilder(Environment.SpecialFolder.LocalApplicationData).Directories("PribeDex", "Installer", "Logs");

        /// <summary>
        /// Gets or sets a value indicating whether we should check for application updates
        /// </summary>
        public bool CheckForAppUpdates
        {
            get { return this.checkForAppUpdates; }
            set
            {
                this.checkForAppUpdates = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether application should update itself if there is a new version available.
        /// </summary>
        public bool AutoUpdateSelf
        {
            get
            {
                return this.autoUpdateSelf;
            }

            set
            {
                this.autoUpdateSelf = value;
            }
        }

        /// <summary>
        /// Gets the Temporary Directory, 
        /// should not be used by other processes than the ones created by the application
        /// </summary>
        public PathBuilder CreatedTemporaryFolder
        {
            // Unlike TemporaryFolder, this getter calls Create on every read.
            get { return TemporaryFolder.Create(); }
        }

        /// <summary>
        /// Gets or sets the CustomInstallDirectory.
        /// </summary>
        public string CustomInstallDirectory
        {
            get
            {
                return this.customInstallDirectory;
            }

            set
            {
                this.customInstallDirectory = value;
            }
        }

        /// <summary>
        /// Gets or sets the downloadDirectory.
        /// </summary>
        public string DownloadDirectory
        {
            get
            {
                return this.downloadDirectory;
            }

            set
            {
                this.downloadDirectory = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether we should download and not install
        /// </summary>
        public bool DownloadOnly
        {
            get
            {
                return this.downloadOnly;
            }

            set
            {
                this.downloadOnly = value;
            }
        }

        /// <summary>
        /// Gets or sets DownloadURL.
        /// </summary>
        public string DownloadUrl
        {
            get
            {
                return this.downloadUrl;
            }

            set
            {
                this.downloadUrl = value;
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether HasCustomInstallDirectory
        /// </summary>
        public bool HasCustomInstallDirectory
        {
            get
            {
                return this.hasCustomInstallDirectory;
            }

            set
            {
                this.hasCustomInstallDirectory = value;
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether IncludeBetaInAutoUpdate
        /// </summary>
        public bool IncludeBetaInAutoUpdate
        {
            get
            {
                return this.includeBetaInAutoUpdate;
            }

            set
            {
                this.includeBetaInAutoUpdate = value;
            }
        }

        /// <summary>
        /// Gets Platform.
        /// </summary>
        public SystemInformation.Platform Platform
        {
            get
            {
                // An explicit preference always wins, even if it differs from the running OS.
                // Unknown defers to detection, which can itself return Unknown.
                if (this.PreferredPlatform != SystemInformation.Platform.Unknown)
                {
                    return this.PreferredPlatform;
                }

                return SystemInformation.GetPlatform();
            }
        }

        /// <summary>
        /// Gets or sets the Preferred Platform
        /// </summary>
        public SystemInformation.Platform PreferredPlatform
        {
            get
            {
                return this.preferredPlatform;
            }

            set
            {
                this.preferredPlatform = value;
            }
        }

        /// <summary>
        /// Gets or sets the RootURL.
        /// </summary>
        public string RootUrl
        {
            get
            {
                return this.rootUrl;
            }

            set
            {
                this.rootUrl = value;
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether application should collapse to tray on close
        /// </summary>
        public bool MinimizeToTray
        {
            get
            {
                return minimizeToTray;
            }
            set
            {
                this.minimizeToTray = value;
            }
        }

        /// <summary>
        /// Gets Temporary Directory, 
        /// Used to remember downloaded folders.
        /// </summary>
        public PathBuilder TemporaryFolder
        {
            get
            {
                // A new PathBuilder is built on each read, so callers never share one instance.
                return new PathBuilder(Environment.SpecialFolder.LocalApplicationData).Directories(
                    "PribeDex",
                    "Installer",
                    "Temp");
            }
        }

        /// <summary>
        /// Creates copy of this instance but with the same data
        /// </summary>
        /// <returns>
        /// The new instance
        /// </returns>
        public Settings CreateCopy()
        {
            // The copy starts from constructor defaults and then takes each value from this
            // instance through GetValuesFrom. A setting missing there keeps its default in the
            // copy.
            return new Settings().GetValuesFrom(this);
        }

        /// <summary>
        /// Loads settings
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <exception cref="Exception">
        /// On error
        /// </exception>
        public void Load(string path)
        {
            try
            {
                // A missing file is not an error. The instance keeps its current values, which for
                // a fresh instance are the constructor defaults.
                if (!File.Exists(path))
                {
                    return;
                }

                var settingsNode = Xml.Open(Xml.FromFile(path), "settings");
                this.Serialize(settingsNode, false);
            }
            catch (Exception e)
            {
                // Any failure, including bool or enum text that cannot be parsed, is rethrown with
                // the path in the message and the original as InnerException.
                throw new Exception("while loading " + path, e);
            }
        }

        /// <summary>
        /// Saves settings
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        public void Save(string path)
        {
            var b = new ElementBuilder().AddChild("settings");
            // This is the same Serialize call that Load uses, so tag names stay matched between
            // saving and loading.
            this.Serialize(b.Node, true);
            // An existing file at path is overwritten.
            b.Document.Save(path);
        }

        /// <summary>
        /// Gets the values from another instance of Settings
        /// </summary>
        /// <param name="other">
        /// The other instance.
        /// </param>
        /// <returns>
        /// This instance with updated values
        /// </returns>
        private Settings GetValuesFrom(Settings other)
        {
            // Every setting must be listed here. A property left out keeps its constructor default
            // in CreateCopy.
            this.RootUrl = other.RootUrl;
            this.DownloadUrl = other.DownloadUrl;
            this.CustomInstallDirectory = other.CustomInstallDirectory;
            this.HasCustomInstallDirectory = other.HasCustomInstallDirectory;
            this.PreferredPlatform = other.PreferredPlatform;
            this.AutoUpdateSelf = other.AutoUpdateSelf;
            this.IncludeBetaInAutoUpdate = other.IncludeBetaInAutoUpdate;
            this.DownloadOnly = other.DownloadOnly;
            this.DownloadDirectory = other.DownloadDirectory;
            this.CheckForAppUpdates = other.CheckForAppUpdates;
            this.MinimizeToTray = other.MinimizeToTray;

            return this;
        }

        /// <summary>
        /// Goes through xml serializing
        /// </summary>
        /// <param name="node">
        /// The node.
        /// </param>
        /// <param name="saving">
        /// The saving.
        /// </param>
        private void Serialize(XmlNode node, bool saving)
        {
            // One method handles both directions: when saving it writes each field under its tag,
            // and when loading it reads the field back through the parse delegate. Existing files
            // contain these exact tag names, including their case, so they must not change.
            Xml.HandleSubNode(node, ref this.rootUrl, "rooturl", saving, s => s, s => s);
            Xml.HandleSubNode(node, ref this.downloadUrl, "downloadurl", saving, s => s, s => s);

            Xml.HandleSubNode(node, ref this.customInstallDirectory, "custominstalldir", saving, s => s, s => s);
            // bool.ToString writes True or False. bool.Parse accepts those in any case but throws
            // FormatException on other text, which Load wraps.
            Xml.HandleSubNode(
                node,
                ref this.hasCustomInstallDirectory,
                "hascustominstalldir",
                saving,
                bool.Parse,
                b => b.ToString());

            // The enum is stored by name, e.g. X64, so reordering Platform members does not change
            // saved files, but renaming one does.
            Xml.HandleSubNode(
                node,
                ref this.preferredPlatform,
                "preferredplatform",
                saving,
                x => Util.EnumParse<SystemInformation.Platform>(x, "preferredplatform"),
                p => p.ToString());

            Xml.HandleSubNode(node, ref this.autoUpdateSelf, "autoupdateself", saving, bool.Parse, b => b.ToString());
            Xml.HandleSubNode(
                node,
                ref this.includeBetaInAutoUpdate,
                "includebetainautoupdate",
                saving,
                bool.Parse,
                b => b.ToString());
            Xml.HandleSubNode(node, ref this.downloadDirectory, "downloadonly", saving, s => s, s => s);
            Xml.HandleSubNode(node, ref this.downloadOnly, "downloaddir", saving, bool.Parse, b => b.ToString());

            Xml.HandleSubNode(
                node,
                ref this.checkForAppUpdates,
                "CheckForAppUpdates",
                saving,
                bool.Parse,
                b => b.ToString());

            Xml.HandleSubNode(
                node, 
                ref this.minimizeToTray, 
                "MinimizeToTray", 
                saving, 
                bool.Parse,
                b => b.ToString());

        }
    }
}
