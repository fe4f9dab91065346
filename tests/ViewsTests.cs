using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Pribedex.Core;
using QualeTec.Logic;
using QualeTec.Views;
using Xunit;
using InstallerAction = QualeTec.Views.InstallerAction;
using ViewApp = QualeTec.Views.App;

namespace Pribedex.Tests
{
    /// <summary>
    /// The view models that run without WPF. Backend is not built here (its constructor fetches
    /// the critical messages from the vendor's site and starts a WPF timer), so the apps are
    /// made without one and only members that don't reach it are tested.
    /// </summary>
    public class ViewsTests
    {
        // <installed><list/></installed> holds one empty condition list, which is satisfied.
        private const string Catalogue = @"<apps><family name='Tools' visible='true'>
  <app name='Old' id='old' group='Editors, Viewers'>
    <version id='3.0'><install system='' src='old3.exe'/></version>
    <version id='2.0'><installed><list/></installed><install system='' src='old2.exe'/></version>
  </app>
  <app name='Newest' id='newest' group='Viewers,Tools'>
    <version id='5.0' published='false'><install system='' src='newest5.exe'/></version>
    <version id='4.0'><installed><list/></installed><install system='' src='newest4.exe'/></version>
  </app>
  <app name='Missing' id='missing'>
    <version id='1.0'><install system='' src='missing1.exe'/></version>
  </app>
</family></apps>";

        private static Dictionary<string, ViewApp> LoadApps()
        {
            var families = new FamilyList(Catalogue.FromSource().Open("apps"));
            return families.Families.SelectMany(family => family.Applications).ToDictionary(app => app.Id, app => new ViewApp(null, app));
        }

        [Fact]
        public void AppActionFollowsTheInstalledVersion()
        {
            var apps = LoadApps();

            // An older version is installed: the newest published one is an update.
            Assert.True(apps["old"].IsInstalled);
            Assert.True(apps["old"].HasUpdates);
            Assert.Equal(InstallerAction.Update, apps["old"].CurrentAction);

            // The newest published version is installed; an unpublished newer one is no update.
            Assert.True(apps["newest"].IsInstalled);
            Assert.False(apps["newest"].HasUpdates);
            Assert.Equal(InstallerAction.Uninstall, apps["newest"].CurrentAction);

            Assert.False(apps["missing"].IsInstalled);
            Assert.False(apps["missing"].HasUpdates);
            Assert.Equal(InstallerAction.Install, apps["missing"].CurrentAction);
        }

        [Fact]
        public void DisplayAppGroupKeepsTheAppsOfTheChosenFilter()
        {
            var apps = LoadApps();
            var all = new Dictionary<string, ObservableCollection<DisplayAppGroup>>();
            DisplayAppGroup.UpdateDictionary(all, apps.Values, new QualeTec.Logic.Settings());
            var group = Assert.Single(DisplayAppGroup.GetOrCreateCollection(all, "Tools"));

            Assert.Equal(3, group.FilteredApps.Count());
            group.Filter = "Viewers";
            Assert.Equal(new[] { "newest", "old" }, group.FilteredApps.Select(app => app.InternalCodeKey.Split('/')[1]).OrderBy(id => id));
            group.Filter = "Tools";
            Assert.Equal("Newest", Assert.Single(group.FilteredApps).DisplayName);
            group.Filter = "<No Filter>";
            Assert.Equal(3, group.FilteredApps.Count());

            // A later update changes the same group in place, and one without apps empties it.
            DisplayAppGroup.UpdateDictionary(all, new[] { apps["missing"] }, new QualeTec.Logic.Settings());
            Assert.Same(group, Assert.Single(all["Tools"]));
            Assert.Equal("Missing", Assert.Single(group.Apps).DisplayName);
            DisplayAppGroup.UpdateDictionary(all, new ViewApp[0], new QualeTec.Logic.Settings());
            Assert.Empty(all["Tools"]);
        }

        [Fact]
        public void WorkerRefusesAnAppWhenNoInstallTypeIsChosen()
        {
            var app = LoadApps()["missing"];
            var worker = new Worker(null);

            Assert.False(worker.AddAction(new AppAndVersion(app, null), null, InstallerAction.Install, (a, action) => null));
            Assert.False(worker.IsQueued(app));
        }
    }
}
