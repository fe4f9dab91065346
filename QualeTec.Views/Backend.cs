/*
 * Keeps a WPF-bindable view of the applications and license state, built from a Logic.Backend
 * snapshot that is swapped out on each refresh. A timer BackgroundWorker sleeps on a fixed
 * schedule and reports progress, and each report becomes a call to Refresh through the dispatcher.
 * Refresh builds a new Logic.Backend on a second worker, and the completion handler swaps it in
 * and calls AppInstalled. AppInstalled rematches the cached App wrappers and rebuilds the grouped,
 * installed and filter collections on a third worker. License handler events and the
 * registry-based server version lookup feed the change notifications that the license display
 * binds to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml;
using CoreWpf.Annotations;
using Microsoft.Win32;
using Pribedex.Core;
using Pribedex.Core.Wpf;
using Pribedex.License.Data;

namespace QualeTec.Views
{
	public class Backend : INotifyPropertyChanged, IDisposable
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Keyed by family name, as GetApplicationListByFamilyName shows, and rebuilt in
		/// AppInstalled's completion handler through DisplayAppGroup.UpdateDictionary.
		/// </summary>
		public Dictionary<string, ObservableCollection<DisplayAppGroup>> AllApplications { get; private set; }

		/// <summary>
		/// Per family, the group names offered as filters, beginning with "&lt;No Filter&gt;". Copy
		/// updates each list in place so bound views keep their items.
		/// </summary>
		public Dictionary<string, ObservableCollection<string>> ApplicationFilter { get; private set; }
        
        private string criticalMessage = string.Empty;
		private string criticalMessageUrl = string.Empty;
		
		public string CriticalMessage
		{
			get { return criticalMessage; }
			set
			{
				if (criticalMessage == value) return;

				criticalMessage = value;
				OnPropertyChanged("CriticalMessage");
			}
		}

		public string CriticalMessageUrl
		{
			get { return criticalMessageUrl; }
			set
			{
				if (criticalMessageUrl == value) return;

				criticalMessageUrl = value;
				OnPropertyChanged("CriticalMessageUrl");
			}
		}

		/// <summary>
		/// Lazy, so the backend field is read when enumeration starts and not when the property is
		/// fetched; a refresh that swaps the snapshot between those two points changes what is
		/// returned.
		/// </summary>
		public IEnumerable<Logic.Family> Families
		{
			get
			{
				foreach (var family in backend.Families)
				{
					yield return family;
				}
			}
		}

		public ObservableCollection<DisplayAppGroup> InstalledApplications { get; set; }

		/// <summary>
		/// BackgroundWorker.IsBusy raises no change notification of its own, so Refresh and
		/// BackgroundRefreshRunWorkerCompleted raise "IsRefreshBusy" by hand.
		/// </summary>
		public bool IsRefreshBusy
		{
			get
			{
				return backgroundRefresh == null || backgroundRefresh.IsBusy;
			}
		}

		public SoftwareLicenseUpdateHandler LicenseHandler
		{
			get { return licenseUpdateHandler; }
		}

		public LicenseSettings LicenseSettings
		{
			get { return licenseUpdateHandler == null ? null : licenseUpdateHandler.LicenseSettings; }
			set
			{
				if (licenseUpdateHandler == null) return;
				licenseUpdateHandler.LicenseSettings = value;
			}
		}

		public Settings Settings { get; set; }

		/// <summary>
		/// These license properties read licenseUpdateHandler.UpdateLog without a null check.
		/// RefreshSoftwareLicenseDisplay raises their notifications only once UpdateLog is
		/// non-null. A missing date is shown as "&lt;not updated&gt;" by FormatDate.
		/// </summary>
		public string SoftwareLicenseEnds => FormatDate(licenseUpdateHandler.UpdateLog.LicenseExpirationDate, (time) => time.ToLongDateString());

		public string SoftwareLicenseSheduledUpdateDate => FormatDate(
			licenseUpdateHandler.UpdateLog.ScheduledUpdateDate, (time) => time.ToLongDateString());

		public bool SoftwareLicenseIsLocal => licenseUpdateHandler.UpdateLog.IsLocal;

		/// <summary>
		/// The result of Lmadmin.IsBadlyConfiguredServer is used both when no update has happened
		/// yet and when the last update left no error text.
		/// </summary>
		public string SoftwareLicenseLastError
		{
			get
			{
				if (licenseUpdateHandler.UpdateLog.LastUpdatedDate == null) return Lmadmin.IsBadlyConfiguredServer();

				var err = licenseUpdateHandler.UpdateLog.LastError;

				return string.IsNullOrEmpty(err)
					? Lmadmin.IsBadlyConfiguredServer()
					: err;
			}
		}

		public string SoftwareLicenseLastUpdate => FormatDate(licenseUpdateHandler.UpdateLog.LastUpdatedDate,
			(time) => time.ToLongDateString() + " " + time.ToLongTimeString());

		public bool IsNotEducational => !Logic.Educational.IsEducational();

		public bool UpdateHasBeenFound => false;

		public Worker Worker
		{
			get { return worker; }
		}

		/// <summary>
		/// Evaluated lazily over SuperApps, so it reflects each App's CurrentAction at the moment
		/// of enumeration.
		/// </summary>
		public IEnumerable<App> AppsWithUpdates
		{
			get
			{
				foreach (var app in SuperApps)
				{
					if (app.CurrentAction == InstallerAction.Update)
						yield return app;
				}
			}
		}
      
        #region creation

        /// <summary>
        /// Order matters here. The license handler must exist before its events are wired and
        /// LoadSettings runs. Settings must be loaded before the critical-message call copies them.
        /// The timer starts last, after backgroundRefresh has its DoWork handler, because the
        /// timer's first report leads to Refresh.
        /// </summary>
        public Backend(

			string hash,
			Action<string> onErrorUpdate,
			Action<string, Exception> minorErrorMessage,
			Action<List<Logic.ConfigRunGroup>> configCall,
			Action<int> onComplete,
			Action<bool> onLicenseUpdateOk,
			Action<Exception> onLicenseUpdateError,
			Action licenseWasRefreshed,
			Action<Exception> onFatalError,
			string latestLmadminVersion)
		{
			licenseUpdateHandler = new SoftwareLicenseUpdateHandler(onFatalError);

			LicenseWasRefreshed = licenseWasRefreshed;

			LatestLmadminVersion = latestLmadminVersion;
			
			this.minorErrorMessage = minorErrorMessage;

			worker = new Worker(configCall);
			Settings = new Settings();
			Settings.Load();

			worker.Owner = this;

			onRefreshComplete = onComplete;

			// WorkerReportsProgress must be true, or refreshTimer.ReportProgress throws
			// InvalidOperationException.
			refreshTimer.DoWork += RefreshTimerDoWork;
			refreshTimer.WorkerReportsProgress = true;
			refreshTimer.ProgressChanged += RefreshTimerOnProgress;

			// Error and Ok each get two handlers. The caller's callback is subscribed first, so it
			// runs before the display refresh, since a multicast event invokes handlers in
			// subscription order.
			licenseUpdateHandler.Error += (err) => onLicenseUpdateError(err);
			licenseUpdateHandler.Ok += (fromGui) => onLicenseUpdateOk(fromGui);
			licenseUpdateHandler.UpdateLogChanged += () => RefreshSoftwareLicenseDisplay();
			licenseUpdateHandler.Error += (err) => RefreshSoftwareLicenseDisplay();
			licenseUpdateHandler.Ok += (fromGui) => RefreshSoftwareLicenseDisplay();

			AllApplications = new Dictionary<string,
				ObservableCollection
					<DisplayAppGroup>>();
			ApplicationFilter = new Dictionary<string,
				ObservableCollection
					<string>>();

			InstalledApplications = new ObservableCollection<DisplayAppGroup>();

			licenseUpdateHandler.LoadSettings();
			RefreshSoftwareLicenseDisplay();

            #region GettingNewsInRealtime

            // The background call gets a copy of the settings, so the live Settings object is not
            // shared with its thread. Failures are only reported as minor errors and leave the
            // banner properties unchanged.
            Pribedex.Core.BackgroundCall.Run(
				new MessageArg(hash, Settings.CreateCopy()),
				GetCriticalMessage,
				(msg) =>
				{
					CriticalMessage = msg.Message;
					CriticalMessageUrl = msg.Url;
				},
				(ex) => this.minorErrorMessage("Unable to get critical messages", ex));

            #endregion

            backgroundRefresh.DoWork += BackgroundRefreshDoWork;
            backgroundRefresh.RunWorkerCompleted += BackgroundRefreshRunWorkerCompleted;
            if (!refreshTimer.IsBusy)
            {
                refreshTimer.RunWorkerAsync();
            }
		}
		
		/// <summary>
		/// The progress value acts as a code. 0 refreshes without showing HTML errors, 1 refreshes
		/// and shows them, and 2 (the roughly daily tick) refreshes only when CheckForAppUpdates is
		/// set. Refresh runs through the application dispatcher so the worker is started and
		/// notifications are raised on the UI thread.
		/// </summary>
		private void RefreshTimerOnProgress(object sender, ProgressChangedEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(()=>
			{   
                if (e.ProgressPercentage == 2 && !Settings.CheckForAppUpdates)
                {
                    return;
                }
				// On first time propagation argument will be 0 - don't display information.
				// On second time progagation argument will be 1 - display information
				Refresh(e.ProgressPercentage==0 ? DisplayHtmlError.DontDisplay : DisplayHtmlError.PleaseDisplay);
                //After a day, third time progagation argument will be 2 - display information often.
            });
			
		}

		/// <summary>
		/// Schedule: report 0 after 500 ms, then report 1 after 3 to 6 minutes (Random.Next
		/// excludes its upper bound). After that, report 2 once every 24 sleeps of 55 to 64 minutes
		/// each, between 1320 and 1536 minutes, about 22 to 25.6 hours. The loop never ends.
		/// BackgroundWorker runs it on a thread-pool thread, which does not keep the process alive.
		/// </summary>
		private void RefreshTimerDoWork(object sender, DoWorkEventArgs e)
		{
			Thread.Sleep(500);
			refreshTimer.ReportProgress(0);

            var sleepRandom = new Random();

		    SleepSomeMinutes(sleepRandom.Next(3, 7));
            refreshTimer.ReportProgress(1);

            while (true)
		    {
		        for (var i = 0; i < 24; i++)
		        {
		            SleepSomeMinutes(sleepRandom.Next(55, 65));
                }
                refreshTimer.ReportProgress(2);
            }
        }

	    /// <summary>
	    /// Sleeps in one-second steps, minutes × 60 of them; for example 5 gives 300 calls to
	    /// Thread.Sleep(1000).
	    /// </summary>
	    private static void SleepSomeMinutes(int minutes)
	    {
		    for (var j = 0; j < minutes; j++)
		    {
				for (var i = 0; i < 60; i++)
				    Thread.Sleep(1000);
	        }
	    }
	    #endregion

		#region public.methods

		public void Dispose()
		{
			licenseUpdateHandler.Dispose();
		}

		/// <summary>
		/// Each visible app goes through GenerateApp, so enumerating this also creates or updates
		/// the cached wrappers in mem. AppInstalled enumerates it on its worker thread.
		/// </summary>
		public IEnumerable<App> GetAllApplications()
		{
			foreach (var a in backend.VisibleApplications)
			{
				yield return GenerateApp(a);
			}
		}

		public ObservableCollection<string> GetApplicationFilterListByFamilyName(string familyName)
		{
			return DisplayAppGroup.GetOrCreateCollection(ApplicationFilter, familyName);
		}

		public ObservableCollection<DisplayAppGroup> GetApplicationListByFamilyName(string familyName)
		{
			return DisplayAppGroup.GetOrCreateCollection(AllApplications, familyName);
		}

		public string GetFamilyDefaultGroup(string name, string def)
		{
			return backend.GetFamilyDefaultGroup(name, def);
		}

		/// <summary>
		/// A license name made only of whitespace counts as not configured.
		/// </summary>
		public bool IsLicenseConfigured()
		{
			return LicenseSettings != null && LicenseSettings.LicenseName.Trim().Length != 0;
		}

		/// <summary>
		/// A request made while a refresh is running is dropped, not queued. The worker gets a copy
		/// of Settings.Internal, so later edits do not affect a refresh already running.
		/// lastRefreshTime is set only when a refresh actually starts.
		/// </summary>
		public void Refresh(DisplayHtmlError err)
		{
			if (backgroundRefresh == null) return;
			if (backgroundRefresh.IsBusy) return;

			var currentSettings = Settings.Internal;

			backgroundRefresh.RunWorkerAsync( new RefreshOptions(err, currentSettings.CreateCopy()));
			OnPropertyChanged("IsRefreshBusy");

			lastRefreshTime = DateTime.Now;
		}

		/// <summary>
		/// Refreshes only once 60 minutes have passed since the last started refresh. For example,
		/// last at 10:00, a call at 10:59 skips and a call at 11:00 refreshes. lastRefreshTime
		/// starts at construction time, so this path never refreshes during the first hour. The
		/// server version info is re-read on every call.
		/// </summary>
		public void RefreshOrNot()
		{
			// Arbitrary number, prevents refresh from spamming machine on startup.
			if (lastRefreshTime.AddMinutes(60).CompareTo(DateTime.Now) <= 0)
				Refresh(DisplayHtmlError.DontDisplay);

			UpdateLmAdminVersion();
		}

		/// <summary>
		/// Returns before updating the version info and before invoking LicenseWasRefreshed when
		/// there is no UpdateLog yet.
		/// </summary>
		public void RefreshSoftwareLicenseDisplay()
		{
			if (licenseUpdateHandler == null || licenseUpdateHandler.UpdateLog == null) return;

			OnPropertyChanged("SoftwareLicenseIsLocal");
			OnPropertyChanged("SoftwareLicenseLastUpdate");
			OnPropertyChanged("SoftwareLicenseLastError");
			OnPropertyChanged("SoftwareLicenseEnds");
			OnPropertyChanged("SoftwareLicenseSheduledUpdateDate");
			UpdateLmAdminVersion();
			LicenseWasRefreshed?.Invoke();
		}

		/// <summary>
		/// Reads the install root from the registry value "root". Returns null when that value or
		/// the executable is missing; otherwise returns the ProductVersion from the executable's
		/// version resource.
		/// </summary>
		internal static string GetLmAdminVersionByProbingLmadmin()
		{
			var lmadminPath = WindowsRegistry.GetRegistry(RegistryHive.LocalMachine,
				"SOFTWARE\\FNPlm\\License Server\\lmadmin", "root");

			if (lmadminPath == null)
			{
				return null;
			}

			var lmAdminExecutable = Path.Combine(lmadminPath, "lmadmin.exe");

			if (File.Exists(lmAdminExecutable) == false)
			{
				return null;
			}

			var debugInfo = FileVersionInfo.GetVersionInfo(lmAdminExecutable);
			var productVersion = debugInfo.ProductVersion;

			return productVersion;
		}

		/// <summary>
		/// The probed version is preferred. If it is empty, the version is parsed from the install
		/// directory. The release number is appended when present; for example "11.16.2" and
		/// release "3" give "11.16.2 (Release: 3)". IsNotLatestLmAdminVersion changes only when the
		/// release parses as an int, so otherwise it keeps its previous value. HasLmAdminVersion
		/// depends on the install directory, not on the probe.
		/// </summary>
		private void UpdateLmAdminVersion()
		{
			var pribedexLmadminVersion = GetPribedexLmAdminVersion();
			var lmAdminDir = GetLmAdminInstallDirFromPribedex();
			var lmVersion = GetLmAdminVersionByProbingLmadmin();
			if (string.IsNullOrEmpty(lmVersion))
			{
				// Use the installation path instead as a soft fail.
				lmVersion = ParseLmAdminVersion(lmAdminDir);
			}
			LmAdminVersion = string.IsNullOrEmpty(pribedexLmadminVersion) ? lmVersion : $"{lmVersion} (Release: {pribedexLmadminVersion})";

			int i;
			if (int.TryParse(pribedexLmadminVersion, out i))
			{
				IsNotLatestLmAdminVersion = Convert.ToInt16(pribedexLmadminVersion) < Convert.ToInt16(LatestLmadminVersion);
			}

			HasLmAdminVersion = !string.IsNullOrEmpty(lmAdminDir);
		}

		/// <summary>
		/// Takes the first run of three dot-separated digit groups; for "C:\srv\v11.16.2" that is
		/// "11.16.2". A failed match yields an empty Value, and a null directory also gives empty.
		/// </summary>
		private static string ParseLmAdminVersion(string dir)
		{
			if (dir == null)
				return string.Empty;

			var regex = new Regex(@"\d+\.\d+\.\d+");
			return regex.Match(dir).Value;
		}

		/// <summary>
		/// Returns three kinds of value: empty means not installed, "1" means installed but no
		/// BuildVersion value was found, and anything else is the registry value as stored.
		/// </summary>
		private static string GetPribedexLmAdminVersion()
		{
			// Not installed thus no build version.
			if (string.IsNullOrEmpty(GetLmAdminInstallDirFromPribedex()))
				return string.Empty;

			var regVal = WindowsRegistry.GetRegistry(RegistryHive.LocalMachine, "Software\\PribeDex\\server4", "BuildVersion");

			// There is no key in Windows registry, so assume value is 1 because the key is present if at least once.
			if (string.IsNullOrEmpty(regVal))
				return "1";

			return regVal;
		}

		internal static string GetLmAdminInstallDirFromPribedex()
		{
			var dir = WindowsRegistry.GetRegistry(RegistryHive.LocalMachine,
				"Software\\PribeDex\\server4", "InstallDir");

			return dir;
		}

		/// <summary>
		/// Each of these setters raises its notification only when the value actually changes.
		/// </summary>
		public string LmAdminVersion
		{
			get => lmAdminVersion;
			set
			{
				if (value == lmAdminVersion) return;
				lmAdminVersion = value;
				OnPropertyChanged("LmAdminVersion");
			}
		}

		public bool HasLmAdminVersion
		{
			get => hasLmAdminVersion;
			set
			{
				if (value == hasLmAdminVersion) return;
				hasLmAdminVersion = value;
				OnPropertyChanged("HasLmAdminVersion");
			}
		}

		public bool IsNotLatestLmAdminVersion
		{
			get => isNotLatestLmAdminVersion;
			set
			{
				if (value == isNotLatestLmAdminVersion) return;
				isNotLatestLmAdminVersion = value;
				OnPropertyChanged("IsNotLatestLmAdminVersion");
			}
		}
		
		public void UpdateDataOnAll()
		{
			AppInstalled();
		}

		public void UpdateSoftwareLicense()
		{
			if (licenseUpdateHandler != null) licenseUpdateHandler.UpdateLicenseNow();
		}
		#endregion

		#region private.methods


		/// <summary>
		/// Maps UniqueId to Logic.App across all families of the current snapshot; when two
		/// families share an id, the first one seen wins. Runs on the calling thread, before the
		/// worker in AppInstalled starts.
		/// </summary>
		private void RematchApps()
		{
			var all = new Dictionary<string, Logic.App>();

			foreach (var fa in backend.Families)
			{
				foreach (var ap in fa.Applications)
				{
					if (!all.ContainsKey(ap.UniqueId))
						all.Add(ap.UniqueId, ap);
				}
			}

			foreach (var app in SuperApps)
				app.Rematch(all);
		}

		/// <summary>
		/// Returns all Apps in every visible group.
		/// </summary>
		private IEnumerable<App> SuperApps
		{
			get
			{
				foreach (var g in AllApplications)
				{
					foreach (var s in g.Value)
					{
						foreach (var app in s.Apps)
						{
							yield return app;
						}
					}
				}
			}
		}
		
        public string LatestLmadminVersion { get; private set; }

		/// <summary>
		/// The worker is created once and reused. If it is still busy, this call only rematches and
		/// starts no rebuild. DoWork receives this object as its argument and computes both lists
		/// off the UI thread. The completion handler updates the bound collections, resyncs every
		/// family's filter list, updates each group, and then reports 1 to onRefreshComplete.
		/// </summary>
		internal void AppInstalled()
		{
			RematchApps();

			if (bwReActivateApps == null)
			{
				bwReActivateApps = new BackgroundWorker();
				bwReActivateApps.DoWork += (object sender, DoWorkEventArgs args) =>
				{
					var self = (Backend)args.Argument;
					args.Result = new RefreshResult()
					{
						NewApps = self.GetAllApplications().Where(app => app.IsPublished()).ToList(),
						InstalledApps = self.GetApplicationsNotLicenseSystem(true).Where(app => app.IsPublished()).ToList()
					};
				};
				bwReActivateApps.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs args) =>
				{
					var data = (RefreshResult)args.Result;
					DisplayAppGroup.UpdateDictionary(
						AllApplications,
						data.NewApps,
						Settings.Internal);

					DisplayAppGroup.UpdateList(
						InstalledApplications,
						data.InstalledApps,
						Settings.Internal);

					foreach (var family in Families)
					{
						var filter = GetApplicationFilterListByFamilyName(family.Name);
						var newFilter = GenerateFilters(family.Name);

						Copy(newFilter, filter);
					}

					foreach (var kvp in AllApplications)
					{
						foreach (var pair in kvp.Value)
						{
							pair.Update();
						}
					}

					onRefreshComplete(1);
				};
			}

			if (!bwReActivateApps.IsBusy)
				bwReActivateApps.RunWorkerAsync(this);
		}

		/// <summary>
		/// For example, family "Tools" and id "calc" give "Tools/calc". GenerateApp uses this key
		/// to find an existing wrapper.
		/// </summary>
		internal static string GenerateKey(Logic.App a)
		{
			return a.Family.Name + "/" + a.Id;
		}

		/// <summary>
		/// Uses whichever snapshot is in the backend field at call time; a refresh that completes
		/// later does not affect an install already started.
		/// </summary>
		internal Logic.InstallResult RunBackendInstall(Logic.Settings settings, Logic.Version v,
			Action<string, float, Logic.Version> progress, Logic.InstallType type, Logic.TriggerArgs arg)
		{
			return backend.Install(
				settings,
				v,
				progress,
				type,
				arg);
		}

		#endregion

		/// <summary>
		/// The new Logic.Backend is built here, so the current snapshot stays in use until this one
		/// succeeds. Exceptions become the result and are not rethrown, which keeps the refresh
		/// options available to the completion handler. refreshOptions stays null if the argument
		/// cast itself fails.
		/// </summary>
		private void BackgroundRefreshDoWork(object sender, DoWorkEventArgs e)
		{
			RefreshOptions refreshOptions = null;
			try
			{
				refreshOptions = (RefreshOptions)e.Argument;
				var settings = refreshOptions.Settings;

				var backend = new Logic.Backend();

				// Throws exception on external stuff sometimes
				backend.Refresh(settings);

				e.Result = backend;
			}
			catch (Exception ex)
			{
				// Pass exceptions to user
				e.Result = new ExceptionRefreshOptions(ex, refreshOptions);
			}
		}

		/// <summary>
		/// The snapshot is replaced only on success. Any other result is handled as an error, and
		/// an outcome that is neither a backend nor an ExceptionRefreshOptions is ignored.
		/// </summary>
		private void BackgroundRefreshRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			OnPropertyChanged("IsRefreshBusy");

			var b = e.Result as Logic.Backend;
			if (b != null)
			{
				backend = b;
				try
				{
					AppInstalled();
				}
				catch (Exception ex)
				{
					DisplayException(ex, null);
				}
			}
			else
			{
				var ex = e.Result as ExceptionRefreshOptions;
				if (ex != null)
				{
					// A non-null result means the failure carried HTML in place of the expected
					// XML; that HTML is what gets shown to the user or logged.
					var xml = XmlIsHtmlException.FindException(ex.Exception);

					if (xml == null)
					{
						minorErrorMessage("Unable to get apps", ex.Exception);
					}
					else
					{
						if (ex.RefreshOptions.HtmlError == DisplayHtmlError.PleaseDisplay)
						{
							// The page is written to a fixed desktop file, overwriting any earlier
							// copy, then passed to Process.Start.
							var path = new PathBuilder(Environment.SpecialFolder.DesktopDirectory).File("ssin-no-internet.html", null);
							File.WriteAllText(path, xml.HtmlSource);

							Process.Start(path);

							MessageBox.Show("It seems your Internet is restricted, please contact a administrator to resolve this. A browser window should have appeared with the specific error that SSIN received.", "No Internet!", MessageBoxButton.OK, MessageBoxImage.Error);
						}
						else
						{
							// Just log the exception, user will get next time (tell user it happend once)
							minorErrorMessage("Unable to access the Internet", xml);
						}
					}
				}
			}
		}

		/// <summary>
		/// Syncs dst to src in place and then sorts it. For example, dst [A, B] and src [B, C]: B
		/// is kept, C is added and A is removed, giving [B, C]. A value repeated in src is added
		/// only once.
		/// </summary>
		private void Copy(IEnumerable<string> src, ObservableCollection<string> dst)
		{
			var del = new List<string>(dst);

			foreach (var s in src)
			{
				if (dst.Contains(s))
					del.Remove(s);
				else
					dst.Add(s);
			}

			foreach (var s in del)
			{
				dst.Remove(s);
			}

			Sorting.BubbleSort(dst, (s) => s);
		}

		private static void DisplayException(Exception ex, string title)
		{
			if (title == null) title = "Error while getting apps!";
			MessageBox.Show(Pribedex.Core.ExceptionUtil.GenerateString(ex), title, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		/// <summary>
		/// Wrappers are reused so bound GUI items survive refreshes; an existing one gets the new
		/// Logic.App through UpdateDataBefore. Entries are only ever added to mem in this class.
		/// </summary>
		internal App GenerateApp(Logic.App a)
		{
			var key = GenerateKey(a);

			if (!mem.ContainsKey(key))
			{
				// Memory addressing used in case:
				// - We have already created a new App object
				// - We are later asking for a new Application
				// - In the next refresh cycle, we will not create new vertions but update
				//   older to keep focus on GUI items.
				// Thus, ONLY use key

				// -- Create a new App object

				var newApp = new App(this, a);
				mem.Add(key, newApp);
				return newApp;
			}

			var old = mem[key];
			old.UpdateDataBefore(a);
			
			return old;
		}

		/// <summary>
		/// Collects the Group strings of the family's displayed apps, splits each on commas and
		/// trims the parts. These are appended after Util.Enumerate("&lt;No Filter&gt;"), and
		/// Distinct keeps first-seen order. For example "CAD, Viewer" and "Viewer" contribute "CAD"
		/// and "Viewer" once each. A trailing comma contributes an empty name.
		/// </summary>
		private IEnumerable<string> GenerateFilters(string familyName)
		{
			var collector = new List<App>();

			foreach (var g in GetApplicationListByFamilyName(familyName))
			{
				collector.AddRange(g.Apps);
			}

			var filters = from app in collector
						  where app.FamilyName == familyName && !string.IsNullOrEmpty(app.Group)
						  select app.Group;

			var aggr = Util.Enumerate("<No Filter>");

			aggr = filters.Aggregate(aggr, (current, g) => current.Concat(g.Split(",".ToCharArray()).Select((name) => name.Trim())));

			aggr = aggr.Distinct();

			return new List<string>(aggr);
		}

		/// <summary>
		/// Skips the family named "License System". Like GetAllApplications, it creates or updates
		/// cached wrappers as it goes.
		/// </summary>
		private IEnumerable<App> GetApplicationsNotLicenseSystem(bool isInstalled)
		{
			foreach (var a in backend.VisibleApplications)
			{
				if (a.Family.Name != "License System")
				{
					var ret = GenerateApp(a);

					if (ret.IsInstalled == isInstalled)
						yield return ret;
				}
			}
		}

		private class MessageArg
		{
			public readonly string Hash;
			public readonly Settings Settings;

			public MessageArg(string hash, Settings settings)
			{
				Hash = hash;
				Settings = settings;
			}
		}

		private class MessageStatus
		{
			public string Message;
			public string Url;
		}

		/// <summary>
		/// Returns the text and url of the first message element whose hash attribute equals the
		/// caller's hash; url defaults to empty. With no match, both fields are empty, which clears
		/// the banner. Fetch or parse exceptions propagate to the error callback given to
		/// BackgroundCall.Run.
		/// </summary>
		private static MessageStatus GetCriticalMessage(MessageArg arg)
		{
			var xe = Web.FetchString(arg.Settings.SsinMainUrl + "messages.xml").FromSource().Open("messages");

			foreach (XmlElement e in xe.ElementsNamed("message"))
			{
				var hash = e.GetAttributeString("hash");
				if (hash == arg.Hash)
				{
					var msg = e.GetAttributeString("text");
					var url = e.GetAttributeString("url", string.Empty);
					return new MessageStatus
					{
						Message = msg,
						Url = url,
					};
				}
			}

			return new MessageStatus
			{
				Message = string.Empty,
				Url = string.Empty
			};
		}

		private static void Nop()
		{
		}

		#region Private members		

		[NotifyPropertyChangedInvocator]
		private void OnPropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		private static string FormatDate(DateTime? dt, Func<DateTime, string> format)
		{
			if (dt.HasValue) return format.Invoke(dt.Value);

			return "<not updated>";
		}

		/// <summary>
		/// Like Copy, but items are matched by T's equality and nothing is sorted. onupdate runs
		/// only for items already in dst. A value repeated in src is added a second time once its
		/// first occurrence has been removed from del.
		/// </summary>
		internal static void Update<T>(IEnumerable<T> src, ObservableCollection<T> dst, Action<T> onupdate)
		{
			var del = new List<T>(dst);

			foreach (var s in src)
			{
				if (del.Contains(s))
				{
					del.Remove(s);
					if (onupdate != null)
						onupdate(s);
				}
				else
				{
					dst.Add(s);
				}
			}

			foreach (var s in del)
			{
				dst.Remove(s);
			}
		}

		private readonly SoftwareLicenseUpdateHandler licenseUpdateHandler;

		private readonly Worker worker;
		private readonly Action<int> onRefreshComplete;

		private readonly BackgroundWorker backgroundRefresh = new BackgroundWorker();
		/// <summary>
		/// The wrapper cache used by GenerateApp, keyed by GenerateKey. It is filled from the
		/// bwReActivateApps worker thread.
		/// </summary>
		private readonly Dictionary<string, App> mem = new Dictionary<string, App>();

		/// <summary>
		/// Reference to the most recently recevied SSIN Logic object with Apps
		/// </summary>
		private Logic.Backend backend = new Logic.Backend();

		private readonly Action<string, Exception> minorErrorMessage;
		private BackgroundWorker bwReActivateApps;
		private readonly BackgroundWorker refreshTimer = new BackgroundWorker();
		/// <summary>
		/// Starts at construction time, which is what keeps RefreshOrNot from refreshing in the
		/// first hour.
		/// </summary>
		private DateTime lastRefreshTime = DateTime.Now;
		private Action LicenseWasRefreshed;
		private string lmAdminVersion;
		private bool hasLmAdminVersion;
		private bool isNotLatestLmAdminVersion;

		#endregion
	}
}
