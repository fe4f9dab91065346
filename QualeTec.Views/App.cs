using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CoreWpf.Annotations;
using QualeTec.Logic;

namespace QualeTec.Views
{
    /// <summary>
    /// The view of one catalogue app. Backend keeps one per "Family/Id" and updates it on each
    /// refresh, so bound items keep their identity. The installed version is looked up when the
    /// data changes, not on every read.
    /// </summary>
    public class App : INotifyPropertyChanged
    {
        #region Fields

        private readonly Logic.App application;
        private readonly Backend backend;
        private Logic.Version installed;

        #endregion Fields

        public App(Backend backend, Logic.App application)
        {
            this.backend = backend;
            this.application = application;
            installed = FindInstalledVersion();
        }

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Properties

        /// <summary>
        /// True when the newest published version can be installed on the chosen platform and
        /// meets its requirements.
        /// </summary>
        public bool CanBeInstalled => Newest != null && IsInstallable(Newest);

        public bool CanInstallOlder => application.CanInstallOlder;

        /// <summary>
        /// Install when no version is installed, Update when a newer published version exists,
        /// otherwise Uninstall.
        /// </summary>
        public InstallerAction CurrentAction
        {
            get
            {
                if (!IsInstalled)
                {
                    return InstallerAction.Install;
                }

                return HasUpdates ? InstallerAction.Update : InstallerAction.Uninstall;
            }
        }

        public string DisplayName => application.Name;

        public string FamilyName => application.Family.Name;

        /// <summary>
        /// Comma separated group names, the family tab's filters.
        /// </summary>
        public string Group => application.Group;

        /// <summary>
        /// The catalogue lists the newest version first, so a published version listed before the
        /// installed one is an update.
        /// </summary>
        public bool HasUpdates
        {
            get
            {
                var current = installed;
                if (current == null || Newest == null)
                {
                    return false;
                }

                var versions = application.AllVersions.ToList();
                return versions.IndexOf(Newest) < versions.IndexOf(current);
            }
        }

        /// <summary>
        /// Sort key of the app lists.
        /// </summary>
        public string InstalledStatusString
        {
            get
            {
                if (HasUpdates)
                {
                    return "Update available";
                }

                return IsInstalled ? "Installed" : "Not installed";
            }
        }

        /// <summary>
        /// "Family/Id", as Backend keys its apps.
        /// </summary>
        public string InternalCodeKey => Backend.GenerateKey(application);

        public bool IsInstalled => installed != null;

        /// <summary>
        /// The misc groups the app refers to (links, documents, extra installs, requirements).
        /// </summary>
        public List<MiscGroup> Miscs => application.Miscs;

        /// <summary>
        /// The published versions' release notes, placed against the installed version.
        /// </summary>
        public List<ReleaseNote> ReleaseNotes => application.CreateReleaseNotes(installed).ToList();

        /// <summary>
        /// The first published version, the newest.
        /// </summary>
        private Logic.Version Newest => application.PublishedVersions.FirstOrDefault();

        private Pribedex.Core.SystemInformation.Platform Platform => backend.Settings.Internal.Platform;

        #endregion Properties

        #region Methods

        public InstallResult Install(Settings settings, Action<string, float, Logic.Version> progress, InstallType installType, Logic.Version version)
        {
            return backend.RunBackendInstall(settings.Internal, version ?? Newest, progress, installType, new TriggerArgs { IsInstall = true });
        }

        public bool IsPublished()
        {
            return Newest != null;
        }

        /// <summary>
        /// The views of the apps the newest version needs for this install type on the chosen
        /// platform.
        /// </summary>
        public IEnumerable<App> ListAllDependencies(InstallType installType)
        {
            if (Newest == null)
            {
                return Enumerable.Empty<App>();
            }

            return Newest.ListAllDependencies(installType, Platform).Select(backend.GenerateApp).ToList();
        }

        /// <summary>
        /// The published versions that can be installed here, newest first.
        /// </summary>
        public IEnumerable<Logic.Version> ListInstallableVersions()
        {
            return application.PublishedVersions.Where(IsInstallable).ToList();
        }

        /// <summary>
        /// The install types offered on the chosen platform, one per id; a null version means the
        /// newest.
        /// </summary>
        public List<InstallType> ListInstallTypes(Logic.Version version)
        {
            var v = version ?? Newest;
            if (v == null)
            {
                return new List<InstallType>();
            }

            return v.ListInstallTypes(Platform).GroupBy(type => type.Id).Select(types => types.First()).ToList();
        }

        /// <summary>
        /// Takes the data of the app with the same UniqueId, if there is one, and looks up the
        /// installed version again, as after an install.
        /// </summary>
        public void Rematch(Dictionary<string, Logic.App> apps)
        {
            Logic.App match;
            if (apps.TryGetValue(application.UniqueId, out match))
            {
                application.UpdateDataBefore(match);
            }

            Refresh();
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public InstallResult Update(Settings settings, Action<string, float, Logic.Version> progress, InstallType installType, Logic.Version version)
        {
            return backend.RunBackendInstall(settings.Internal, version ?? Newest, progress, installType, new TriggerArgs { IsUpdate = true });
        }

        /// <summary>
        /// Takes the versions of the same app from a newer catalogue.
        /// </summary>
        public void UpdateDataBefore(Logic.App newer)
        {
            application.UpdateDataBefore(newer);
            Refresh();
        }

        private Logic.Version FindInstalledVersion()
        {
            return application.AllVersions.FirstOrDefault(version => version.IsInstalled);
        }

        private bool IsInstallable(Logic.Version version)
        {
            return version.ListInstallTypes(Platform).Any() && string.IsNullOrEmpty(version.NoRequirementsSatisfiedMessage);
        }

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// An empty name tells bindings that every property may have changed.
        /// </summary>
        private void Refresh()
        {
            installed = FindInstalledVersion();
            OnPropertyChanged(string.Empty);
        }

        #endregion Methods
    }
}
