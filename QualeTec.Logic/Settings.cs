/*
 * Holds the user's installer preferences and the server locations the backend reads from. The
 * constructor sets the defaults. Load and Save both go through Serialize, whose saving flag
 * chooses the direction, so each field is read and written under the same tag name. Loading writes
 * straight into the backing fields, bypassing the property setters. In educational mode RootUrl is
 * fixed to Educational.Url and ignores assignments.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Pribedex.Core;

namespace QualeTec.Logic
{
    public class Settings
    {
        /// <summary>
        /// Default catalogue root; it ends with a slash because Backend appends "apps.xml"
        /// directly. SsinMainUrl also returns it in educational mode.
        /// </summary>
        private const string MainRootUrl = "https://download.example/Installer/";

        private bool checkForAppUpdates;

        private UpdateType update;

        private string customInstallDirectory;

        private string downloadDirectory;

        private bool downloadOnly;

        private string downloadUrl;

        private bool hasCustomInstallDirectory;

        private bool minimizeToTray;

        private SystemInformation.Platform preferredPlatform;

        /// <summary>
        /// Stored value behind RootUrl; Serialize neither saves nor loads it.
        /// </summary>
        private string rootUrl;

        public Settings()
        {
            RootUrl = MainRootUrl;
            DownloadUrl = "https://static.example/";

            HasCustomInstallDirectory = false;

            // Default target is PribeDex under Program Files; Installer passes this to
            // Version.GetInstallFolder when a custom directory is enabled.
            CustomInstallDirectory = new PathBuilder(Environment.SpecialFolder.ProgramFiles)
                .Directories("PribeDex").Directory;

            PreferredPlatform = SystemInformation.Platform.Unknown;

            DownloadOnly = false;

            DownloadDirectory = string.Empty;

            CheckForAppUpdates = true;
            minimizeToTray = true;

            Update = UpdateType.DownloadAndInstall;
        }

        public static PathBuilder LogFolder
        {
            get
            {
                return new PathBuilder(Environment.SpecialFolder.LocalApplicationData)
                    .Directories("PribeDex", "Installer", "Logs");
            }
        }
        public bool CheckForAppUpdates
        {
            get { return checkForAppUpdates; }
            set { checkForAppUpdates = value; }
        }

        public UpdateType Update
        {
            get { return update; }
            set { update = value; }
        }

        /// <summary>
        /// Calls Create on every read, unlike TemporaryFolder, which only builds the path.
        /// </summary>
        public PathBuilder CreatedTemporaryFolder
        {
            get
            {
                return TemporaryFolder.Create();
            }
        }

        public string CustomInstallDirectory
        {
            get { return customInstallDirectory; }
            set { customInstallDirectory = value; }
        }

        public string DownloadDirectory
        {
            get { return downloadDirectory; }
            set { downloadDirectory = value; }
        }

        public bool DownloadOnly
        {
            get { return downloadOnly; }
            set { downloadOnly = value; }
        }

        public string DownloadUrl
        {
            get { return downloadUrl; }
            set { downloadUrl = value; }
        }

        public bool HasCustomInstallDirectory
        {
            get { return hasCustomInstallDirectory; }
            set { hasCustomInstallDirectory = value; }
        }

        public bool MinimizeToTray
        {
            get { return minimizeToTray; }
            set { minimizeToTray = value; }
        }

        public SystemInformation.Platform Platform
        {
            // Unknown means the platform is detected from the running system at each read.
            get { return PreferredPlatform != SystemInformation.Platform.Unknown ? PreferredPlatform : SystemInformation.GetPlatform(); }
        }

        public SystemInformation.Platform PreferredPlatform
        {
            get { return preferredPlatform; }
            set { preferredPlatform = value; }
        }

        /// <summary>
        /// While educational mode is on, the getter returns Educational.Url and the setter drops
        /// the value, so a URL assigned in that mode is lost rather than kept for later.
        /// </summary>
        public string RootUrl
        {
            get
            {
                if (Educational.IsEducational())
                {
                    return Educational.Url;
                }
                else
                {
                    return rootUrl;
                }
            }
            set
            {
                if (Educational.IsEducational())
                {
                    return;
                }
                rootUrl = value;
            }
        }

        /// <summary>
        /// In educational mode this gives the main default root instead of the educational one;
        /// otherwise it returns the stored root, the same value RootUrl gives.
        /// </summary>
        public string SsinMainUrl
        {
            get
            {
                if (Educational.IsEducational())
                {
                    return MainRootUrl;
                }
                return rootUrl;
            }
        }

        public PathBuilder TemporaryFolder
        {
            get
            {
                return GetTemporaryFolder();
            }
        }

        public static PathBuilder GetTemporaryFolder()
        {
            return new PathBuilder(Environment.SpecialFolder.LocalApplicationData)
                .Directories("PribeDex", "Installer", "Temp");
        }

        /// <summary>
        /// The copy takes the user choices from GetValuesFrom; RootUrl and DownloadUrl come from
        /// the new instance's constructor.
        /// </summary>
        public Settings CreateCopy()
        {
            return new Settings().GetValuesFrom(this);
        }

        /// <summary>
        /// A missing file leaves the current values untouched; any read or parse failure is
        /// rethrown with the path attached.
        /// </summary>
        public void Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                XmlElement node = Xml.FromFile(path).Open("settings");
                Serialize(node, false);
            }
            catch (Exception e)
            {
                throw new Exception("while loading " + path, e);
            }
        }

        /// <summary>
        /// Writes a document whose root element is settings, the element Load opens.
        /// </summary>
        public void Save(string path)
        {
            ElementBuilder b = new ElementBuilder().AddChild("settings");
            Serialize(b.Node, true);
            b.Document.Save(path);
        }

        /// <summary>
        /// Returns this so CreateCopy can chain it onto a new instance.
        /// </summary>
        private Settings GetValuesFrom(Settings other)
        {
            CustomInstallDirectory = other.CustomInstallDirectory;
            HasCustomInstallDirectory = other.HasCustomInstallDirectory;
            PreferredPlatform = other.PreferredPlatform;
            DownloadOnly = other.DownloadOnly;
            DownloadDirectory = other.DownloadDirectory;
            CheckForAppUpdates = other.CheckForAppUpdates;
            Update = other.Update;
            MinimizeToTray = other.MinimizeToTray;
            return this;
        }

        /// <summary>
        /// Each call pairs a field with its tag, a parser used when loading and a formatter used
        /// when saving. Booleans round-trip as "True" and "False" through ToString and bool.Parse.
        /// Enums are written by name and read back with Util.EnumParse, which also receives a
        /// label.
        /// </summary>
        private void Serialize(XmlNode node, bool saving)
        {
            node.HandleSubNode(ref customInstallDirectory, "custominstalldir", saving, s => s, s => s);
            node.HandleSubNode(ref hasCustomInstallDirectory, "hascustominstalldir", saving, bool.Parse, b => b.ToString());
            node.HandleSubNode(ref preferredPlatform, "preferredplatform", saving, x => Util.EnumParse<SystemInformation.Platform>(x, "preferred platform"), p => p.ToString());
            node.HandleSubNode(ref update, "update", saving, x => Util.EnumParse<UpdateType>(x, "update type"), p => p.ToString());
            node.HandleSubNode(ref downloadDirectory, "downloadonly", saving, s => s, s => s);
            node.HandleSubNode(ref downloadOnly, "downloaddir", saving, bool.Parse, b => b.ToString());
            node.HandleSubNode(ref checkForAppUpdates, "CheckForAppUpdates", saving, bool.Parse, b => b.ToString());
            node.HandleSubNode(ref minimizeToTray, "MinimizeToTray", saving, bool.Parse, b => b.ToString());
        }
    }
}
