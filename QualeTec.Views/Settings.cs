using System;
using Pribedex.Core;

namespace QualeTec.Views
{
    /// <summary>
    /// QualeTec's settings as the views use them, kept in a Logic.Settings. They are stored in
    /// settings.xml under the user's local application data, beside the catalogue cache.
    /// </summary>
    public class Settings
    {
        public Settings()
        {
            Internal = new Logic.Settings();
        }

        /// <summary>
        /// A copy of the other settings, made as Logic.Settings.CreateCopy makes it.
        /// </summary>
        public Settings(Settings other)
        {
            Internal = other.Internal.CreateCopy();
        }

        public bool CheckForAppUpdates => Internal.CheckForAppUpdates;

        public Logic.Settings Internal { get; private set; }

        public string SsinMainUrl => Internal.SsinMainUrl;

        public Logic.UpdateType Update => Internal.Update;

        /// <summary>
        /// The folder QualeTec's own update is downloaded into.
        /// </summary>
        public PathBuilder UpdatePath => InstallerFolder.Directories("Update");

        private static PathBuilder InstallerFolder => new PathBuilder(Environment.SpecialFolder.LocalApplicationData).Directories("PribeDex", "Installer");

        private static string SettingsFile => InstallerFolder.SimpleFile("settings.xml");

        public Settings CreateCopy()
        {
            return new Settings(this);
        }

        /// <summary>
        /// A missing file keeps the current values.
        /// </summary>
        public void Load()
        {
            Internal.Load(SettingsFile);
        }

        public void Save()
        {
            InstallerFolder.Create();
            Internal.Save(SettingsFile);
        }
    }
}
