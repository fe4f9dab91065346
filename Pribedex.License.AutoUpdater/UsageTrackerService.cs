using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using log4net;
using Pribedex.License.Data;
using Pribedex.License.Data.UsageTracker;

namespace Pribedex.License.AutoUpdater
{
    class UsageTrackerService : IDisposable
    {
        #region Fields
        // How often the run check should be performed
        // Make it a bit slower then the next track, to
        // add redundancy in the system.
        private readonly TimeSpan INTERVAL = TimeSpan.FromSeconds(45d);
        // Add a leeway to the tracker interval duration.
        // to add redundancy in the system.
        // So, of the interval is 45 s and leeway is 30s, then
        // updates done within 45+30 s will always have the last
        // mark of the previouse one touching
        private readonly TimeSpan INTERVAL_LEEWAY = TimeSpan.FromSeconds(30d);
        private static readonly ILog UsageTrackerServiceLog = log4net.LogManager.GetLogger("usagetracker");
        private readonly EventWaitHandle waitHandle = new AutoResetEvent(false);
        private readonly object locker = new object();
        private readonly Queue<ServiceTask> tasks = new Queue<ServiceTask>();
        private Thread worker;
        private Thread updateEnqueuer;
        private bool serviceShuttingDown;
        private LicenseSettings configuration;
        private Tracker tracker;
        #endregion

        #region Constructor
        public UsageTrackerService()
        {
            tracker = new Tracker();
            tracker.LmUtilPath = PathToFlexTool.LmUtil;
        }
        #endregion 

        private string configurationFilePath
        {
            get
            {
                return CommonPaths.SettingsXml;
            }
        }

        /// <summary>
        /// if something bad happens, log it
        /// </summary>
        private void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            UsageTrackerServiceLog.ErrorFormat("Unhandled exception: {0}", e.ExceptionObject);
        }

        public void Start()
        {
            try
            {
                UsageTrackerServiceLog.Info("auto updater service starting");

                this.serviceShuttingDown = false;

                // Add a unhandled exception event, this function is called if one un catch 
                // exception occur. Default this errors will
                // result in a crashed program without any feedback. This is bad. The service is very
                // important in many cases.
                // To note, this event is trigged outside of the program context, so the program still
                // will run after this event has been triggered. Also, this will only handle
                // exceptions in the current AppDomain, or thread.
                UsageTrackerServiceLog.Debug("Adding a unhandled exception event");
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(currentDomain_UnhandledException);
                
                if (File.Exists(this.configurationFilePath) == false)
                {
                    UsageTrackerServiceLog.Info("configuration file missing");
                    MakeSureConfigurationIsNotNull();
                }

                // The worker is supposed to run a "infinit" while loop. The task that this worker runs
                // would the update the configuration if it has changed and something along lines.
                this.worker = new Thread(this.RunThread);
                this.worker.Start();

                // This is just a loop that enque "track some" every second.
                this.updateEnqueuer = new Thread(this.RunUpdateEnqueuer);
                this.updateEnqueuer.Start();
                
                // This will call the OnChangedConfiguration function when the input file has 
                // such as it has been added, deleted or modified.
                InitializeConfigurationFileWatcher();
            }
            catch (Exception e)
            {
                UsageTrackerServiceLog.ErrorFormat("Failed to start service: {0}", e);
            }
        }

        public void Stop()
        {
            UsageTrackerServiceLog.Debug("updater service shutting down");

            this.serviceShuttingDown = true;
            this.EnqueueTask(null);
            if (this.worker != null)
            {
                this.worker.Join();
            }

            this.Dispose();
        }

        /* the file watch should monitor the location */
        private void InitializeConfigurationFileWatcher()
        {
            var watcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(this.configurationFilePath),
                Filter = Path.GetFileName(this.configurationFilePath)
            };
            watcher.Changed += OnChangedConfiguration;
            watcher.Created += OnChangedConfiguration;
            watcher.Deleted += OnChangedConfiguration;
            watcher.EnableRaisingEvents = true;
        }

        private void OnChangedConfiguration(object sender, FileSystemEventArgs e)
        {
            ServiceTask loadLater = this.CreateLoadConfigurationTask();
            ServiceTask gracePeriod = new ServiceTask("await_further_filenotifications", delegate {
                // moved atomically, Notepad++ may use this technique
                Thread.Sleep(1000);
            });

            if (this.HasTaskEnqueued(loadLater))
            {
                UsageTrackerServiceLog.Debug("configuration file change failed grace detection");
                return;
            }

            UsageTrackerServiceLog.Debug("configuration file change detected");

            this.EnqueueTask(gracePeriod);
            this.EnqueueTask(loadLater);
        }

        private ServiceTask CreateLoadConfigurationTask()
        {
            return new ServiceTask("load_configuration", this.LoadConfigurationFile);
        }

        private void TrackSome(bool force)
        {
            // check if we should track
            if (ShouldTrackUsage() == false){
                return;
            }

            // only do tracking on license servers...
            if (Flexera.IsServerLicense() == false) {
                return;
            }

            bool gotResult = true;
            
            //STEP 1: Run LMUTIL
            if (force) {
                UsageTrackerServiceLog.Info("running force check");
                tracker.ForceRunCheck();
            }
            else {
                gotResult = tracker.RunCheckOrNot(INTERVAL);
            }

            //STEP 2: Store the latest tracking information
            if (gotResult) {
                UsageTrackerServiceLog.Debug("got tracking information");
                
                TrackedFeatures lastcheckUsages = tracker.LatestTrackInformation;
                UsageOverTime usageOverTime = null;
                
                try {
                    // load tracking information
                    usageOverTime = SyncedFile.LoadUsageOverTime();
                }
                catch (Exception exc) {
                    UsageTrackerServiceLog.Error("Failed to load tracking information!", exc);
                    usageOverTime = new UsageOverTime();
                }

                // add dataset
                usageOverTime.Add(lastcheckUsages, INTERVAL.Add(INTERVAL_LEEWAY));

                // save it
                SyncedFile.SaveUsageOverTime(usageOverTime);
            }
        }

        private bool ShouldTrackUsage() {
            string error = null;
            LicenseSettings settings = LicenseSettings.LoadXml(CommonPaths.SettingsXml, out error);
            if (error != null) {
                return false;
            }

            return settings.RunUsageTracker;
        }

        private void RunUpdateEnqueuer()
        {
            bool first = true;

            while (!this.serviceShuttingDown)
            {
                this.EnqueueTask(this.CreateTrackSomeTask(first));
                first = false;

                Thread.Sleep(1000);
            }
        }

        ServiceTask CreateTrackSomeTask(bool first) {
            return new ServiceTask("track_some", delegate { TrackSome(first); });
        }

        private void LoadConfigurationFile()
        {
            UsageTrackerServiceLog.InfoFormat("Loading configuration \"{0}\"", this.configurationFilePath);

            string error;
            LicenseSettings newConfig = LicenseSettings.LoadXml(this.configurationFilePath, out error);
            if (error != null)
            {
                UsageTrackerServiceLog.Error(error);
            }
            if (newConfig != null)
            {
                this.configuration = newConfig;
            }

            MakeSureConfigurationIsNotNull();
        }

        private void MakeSureConfigurationIsNotNull()
        {
            if (this.configuration == null) {
                this.configuration = new LicenseSettings();
            }
        }

        private bool HasTaskEnqueued(ServiceTask serviceTask)
        {
            lock (this.locker)
            {
                return this.tasks.Contains(serviceTask);
            }
        }

        private void EnqueueTask(ServiceTask serviceTask)
        {
            lock (this.locker)
            {
                this.tasks.Enqueue(serviceTask);
            }

            this.waitHandle.Set();
        }

        private void RunThread()
        {
            while (!this.serviceShuttingDown)
            {
                Action taskAction = null;
                lock (this.locker)
                {
                    if (this.tasks.Count > 0)
                    {
                        var task = this.tasks.Dequeue();
                        if (task == null)
                        {
                            // null is used as a wait free mechanism to exit the worker thread in Stop().
                            break;
                        }

                        taskAction = task.TaskAction;
                    }
                }

                if (taskAction != null)
                {
                    taskAction();
                }
                else
                {
                    this.waitHandle.WaitOne();
                }
            }
        }

        public void Dispose()
        {
            this.waitHandle.Close();
        }
    }
}
