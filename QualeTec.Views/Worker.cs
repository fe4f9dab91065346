/*
 * Queues install and update work for applications and runs it in batches on a BackgroundWorker.
 * AddAction puts each request into a pending list after the dependencies it needs. Run hands a
 * snapshot of that list to the background thread and records the apps as working, so new requests
 * gather for the next batch. The background thread reports each step as progress, which updates
 * CurrentStatus and tells the owning Backend as each app finishes. On completion the next batch
 * starts if requests are waiting, and the batch result drives configuration and a restart prompt.
 */
using Pribedex.Core;
using Pribedex.Core.Wpf;
using QualeTec.Logic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace QualeTec.Views
{
    public class Worker : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Receives the config groups collected by a batch. When it is null, they are ignored.
        /// </summary>
        private readonly Action<List<ConfigRunGroup>> configCall;
        /// <summary>
        /// Requests waiting for the next Run, in the order they will execute.
        /// </summary>
        private readonly List<Work> pendingActions = new List<Work>();
        private readonly BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Apps in the running batch. Each is removed when its completion is reported, and all are
        /// cleared when the batch ends.
        /// </summary>
        private readonly List<AppAndVersion> working = new List<AppAndVersion>();
        private Work privateCurrentStatus;

        #endregion Fields
        //iterates worker queque.

        public Worker(Action<List<ConfigRunGroup>> configCall)
        {
            // Needed for the ReportProgress calls in DoWork, which throw InvalidOperationException
            // without it.
            worker.WorkerReportsProgress = true;
            this.configCall = configCall;
            worker.DoWork += DoWork;
            worker.RunWorkerCompleted += RunWorkerCompleted;
            worker.ProgressChanged += ProgressChanged;
        }

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Properties

        public Work CurrentStatus
        {
            get => privateCurrentStatus;
            set
            {
                // Reference comparison, so only a different Work object raises the events. HasWork
                // is raised alongside because it derives from this value.
                if (value == privateCurrentStatus)
                {
                    return;
                }

                privateCurrentStatus = value;
                OnPropertyChanged("CurrentStatus");
                OnPropertyChanged("HasWork");
            }
        }

        public bool HasWork { get { return CurrentStatus != null; } }

        /// <summary>
        /// Gets returns current applications in the quee
        /// </summary>
        private IEnumerable<App> Queue
        {
            // Yields running apps first, then pending ones. It is lazy, so it reflects the lists
            // at the moment of enumeration.
            get
            {
                foreach (var q in working)
                {
                    yield return q.Application;
                }

                foreach (var q in pendingActions)
                {
                    yield return q.App.Application;
                }
            }
        }

        /// <summary>
        /// Must be set before Run, which reads its Settings. ProgressChangedOnApp tolerates null.
        /// </summary>
        public Backend Owner { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns false when typeGen gives no install type for this app or for any dependency it
        /// has to queue; dependencies queued before such a failure stay pending. An app already
        /// running or pending returns true without adding anything.
        /// </summary>
        public bool AddAction(AppAndVersion a, Settings s, InstallerAction action, Func<AppAndVersion, InstallerAction, InstallType> typeGen)
        {
            var installType = typeGen(a, action);
            if (installType == null)
            {
                return false;
            }

            // Checked after typeGen, so an app with no install type fails even if it is already
            // queued.
            if (IsQueued(a.Application))
            {
                return true;
            }

            // Uninstalls skip dependency handling entirely.
            if (InstallerAction.Uninstall != action)
            {
                foreach (var dep in a.Application.ListAllDependencies(installType))
                {
                    if (dep.IsInstalled)
                    {
                        //we already have it installed, yay
                        continue;
                    }

                    // The dependency is queued with its own current action and a null version, not
                    // with the action requested here.
                    var depAct = dep.CurrentAction;
                    if (depAct == InstallerAction.Uninstall)
                    {
                        //cant do a dep if there is a delete action on it
                        continue;
                    }

                    //not installed, lets queue an install on it.
                    if (!AddAction(new AppAndVersion(dep, null), s, depAct, typeGen))
                    {
                        return false;
                    }
                }
            }

            // Added after its dependencies, so each of them sits earlier in the list and runs
            // first. Example: A needs B, B needs C, and none is installed; the list becomes C, B,
            // A.
            pendingActions.Add(new Work { App = a, Type = action, InstallType = installType });
            return true;
        }

        public void ClearPending()
        {
            pendingActions.Clear();
        }

        public bool IsQueued(App app)
        {
            foreach (var a in Queue)
            {
                // Matching is by InternalCodeKey, so a different object for the same app counts as
                // queued.
                if (a.InternalCodeKey == app.InternalCodeKey)
                {
                    return true;
                }
            }

            return false;
        }

        public bool Run()
        {
            // While a batch runs, the requests stay pending and RunWorkerCompleted starts them
            // later.
            if (worker.IsBusy)
            {
                return false;
            }

            CurrentStatus = null;
            // The background thread gets its own copies of the list and of the owner's settings,
            // so later AddAction calls and settings edits do not reach the running batch.
            worker.RunWorkerAsync(new WorkArg { Actions = new List<Work>(pendingActions), Settings = new Settings(Owner.Settings) });

            foreach (var p in pendingActions)
            {
                working.Add(p.App);
            }

            pendingActions.Clear();
            return true;
        }

        //This runs in an other thread.
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            // Any exception ends the batch: remaining actions are skipped, the exception goes out
            // as progress, and a null result tells RunWorkerCompleted to skip result handling.
            try
            {
                var arg = (WorkArg)e.Argument;
                var result = new InstallResult();
                foreach (var act in arg.Actions)
                {
                    // Percent 0 with the Work marks its start, and percent 1 with its
                    // AppAndVersion marks its end. ProgressChanged looks only at the type of the
                    // state object.
                    worker.ReportProgress(0, act);
                    var res = act.Run(arg.Settings, act.InstallType);
                    // Results accumulate, so config groups and restart requests from every action
                    // reach RunWorkerCompleted.
                    result.Combine(res);
                    worker.ReportProgress(1, act.App);
                }

                e.Result = result;
            }
            catch (Exception ex)
            {
                worker.ReportProgress(0, ex);
                e.Result = null;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null)
            {
                return;
            }

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var exception = e.UserState as Exception;
            if (exception != null)
            {
                pendingActions.Clear(); //no need to keep on installing its broken
                               //not our fault. show it. and continue.
                if (exception.GetException<Pribedex.Core.UserCancelException>() == null)
                {
                    ExceptionDisplay.DisplayException(exception, "Error while installing!");
                }
            }

            var work = e.UserState as Work;
            if (work != null)
            {
                CurrentStatus = work;
            }

            var app = e.UserState as App;
            if (app != null)
            {
                ProgressChangedOnApp(app);
            }

            var appAndVersion = e.UserState as AppAndVersion;
            if (appAndVersion != null)
            {
                ProgressChangedOnApp(appAndVersion.Application);
            }
        }

        private void ProgressChangedOnApp(App app)
        {
            // Removes every working entry for this app by reference, then lets the owner refresh.
            working.RemoveAll(x => x.Application == app);

            if (Owner != null)
            {
                Owner.AppInstalled();
            }
        }

        private void RunIfNeeded()
        {
            if (pendingActions.Count == 0)
            {
                return;
            }

            Run();
        }

        /// <summary>
        /// Runs once the batch ends. The working list and status are reset first so the next batch
        /// can start at once, even before this batch's result is handled.
        /// </summary>
        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //clean
            working.Clear();
            CurrentStatus = null;
            // IsBusy is already false here, so Run can start the queued requests.
            RunIfNeeded();

            // A null result means DoWork caught an exception, which was already shown through
            // progress.
            if (e.Result == null)
            {
                return;
            }

            var result = (InstallResult)e.Result;

            //configure stuff.
            if (result.ConfigRunGroups.Count != 0 && configCall != null)
            {
                configCall(result.ConfigRunGroups);
            }

            if (result.RequestRestart)
            {
                MessageBox.Show("You need to restart your computer!", "Restart required!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        #endregion Methods

        #region Nested Types

        /// <summary>
        /// A single queued action, plus its live progress text and percentage for the UI.
        /// </summary>
        public class Work : INotifyPropertyChanged
        {
            #region Fields

            private string display;
            private bool hasnopercentage;
            private int percentage;

            #endregion Fields

            #region Events

            public event PropertyChangedEventHandler PropertyChanged;

            #endregion Events

            #region Properties

            public AppAndVersion App { get; set; }

            public string Display
            {
                get => display;
                set
                {
                    if (display == value)
                    {
                        return;
                    }

                    display = value;
                    OnPropertyChanged("Display");
                }
            }

            public bool HasNoPercentage
            {
                get => hasnopercentage;
                set
                {
                    if (hasnopercentage == value)
                    {
                        return;
                    }

                    hasnopercentage = value;
                    OnPropertyChanged("HasNoPercentage");
                }
            }

            public InstallType InstallType { get; set; }

            public int Percentage
            {
                get => percentage;
                set
                {
                    if (percentage == value)
                    {
                        return;
                    }

                    percentage = value;
                    OnPropertyChanged("Percentage");
                }
            }

            public InstallerAction Type { get; set; }

            #endregion Properties

            #region Methods

            /// <summary>
            /// Reports an indeterminate start, then dispatches on Type. Only Install and Update
            /// run; any other value throws, and DoWork turns that into a batch failure. The type
            /// argument is used, not the InstallType property.
            /// </summary>
            public InstallResult Run(Settings s, InstallType type)
            {
                progress("Processing", -1f, null);
                if (InstallerAction.Install == Type)
                {
                    return App.Application.Install(s, progress, type, App.Version);
                }

                if (InstallerAction.Update == Type)
                {
                    return App.Application.Update(s, progress, type, App.Version);
                }

                throw new Exception("Unable to do " + Type.ToString());
            }

            public override string ToString()
            {
                switch (Type)
                {
                    case InstallerAction.Install:
                        return string.Format("Installing {0}...", App);

                    case InstallerAction.Uninstall:
                        return string.Format("Uninstalling {0}...", App);

                    case InstallerAction.Update:
                        return string.Format("Updating {0}...", App);

                    default:
                        return string.Format("Doing something with {0}...", App);
                }
            }

            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged == null)
                {
                    return;
                }

                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Builds the progress line from the text and a name. The name is the app's display
            /// name, or, when a version is given, its application name and id, preceded by the
            /// family name when that differs ignoring case and surrounding spaces. Example: family
            /// "Suite", name "Editor", id 2 gives "Processing Suite Editor 2".
            /// </summary>
            private void progress(string text, float progress, Logic.Version version)
            {
                //need to build display name, get system to recognize.
                string display = App.Application.DisplayName;
                if (version != null)
                {
                    string familyname = version.Application.Family.Name;
                    string applicationname = version.Application.Name;
                    //for some reason the versions sometimes have only family name!
                    if (familyname.Trim().ToLower() == applicationname.Trim().ToLower())
                    {
                        display = string.Format("{0} {1}", applicationname, version.Id);
                    }
                    else
                    {
                        display = string.Format("{0} {1} {2}", familyname, applicationname, version.Id);
                    }
                }
                Display = string.Format("{0} {1}", text, display);
                // Progress is a fraction, so 0.456 floors to 45. Zero or negative values, like the
                // -1 sent at the start, switch to indeterminate and set Percentage to a fixed
                // value.
                if (progress > 0f)
                {
                    HasNoPercentage = false;
                    Percentage = (int)Math.Floor(progress * 100);
                }
                else
                {
                    HasNoPercentage = true;
                    Percentage = 42;
                }
            }

            #endregion Methods
        }

        /// <summary>
        /// Carries the batch snapshot from Run to DoWork through the RunWorkerAsync argument.
        /// </summary>
        private class WorkArg
        {
            #region Properties

            public List<Work> Actions { get; set; }

            public Settings Settings { get; set; }

            #endregion Properties
        }

        #endregion Nested Types
    }
}
