/*
 * Runs licence updates on one background worker thread that takes ServiceTask items from a
 * blocking queue and runs them in order. A second thread queues an "update_if_due" task every
 * second, and a FileSystemWatcher on the settings file queues a delayed reload of the settings.
 * Each reload stores the settings in configuration and checks at once whether the seat is due. The
 * public update methods run on the caller's thread but take the same lock as the worker, so only
 * one of them reads, updates and saves the update log at a time. Start comes before Stop: Stop
 * queues a null marker that ends the worker, joins both threads and disposes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using Pribedex.Core;
using Pribedex.License.Data;
using Pribedex.License.Data.UsageTracker;

namespace Pribedex.License.AutoUpdater
{
    /// <summary>
    /// Keeps the licence seat up to date: the seat is the LicenseSettings in CommonPaths.SettingsXml
    /// (none without a licence name) with its LicenseUpdateLog in CommonPaths.UpdateLogJsonOrXml.
    /// </summary>
    public class AutoUpdaterService : IDisposable
    {
        #region Fields
        private static readonly ILog AutoUpdaterServiceLog = log4net.LogManager.GetLogger("autoupdater");
        /// <summary>
        /// Only RunThread takes from this queue; the enqueuer thread, the watcher handler, Start
        /// and Stop add to it.
        /// </summary>
        private readonly BlockingCollection<ServiceTask> tasks = new BlockingCollection<ServiceTask>();
        /// <summary>
        /// Guards the read-update-save sequence of the update log between the worker and callers of
        /// the public update methods.
        /// </summary>
        private readonly object seatLocker = new object();
        private readonly string autoUpdaterConfigPath;
        private Thread worker;
        private Thread updateEnqueuer;
        private FileSystemWatcher watcher;
        /// <summary>
        /// Set by Stop; the enqueuer loop exits within about a second, and the watcher handler
        /// stops queuing reloads.
        /// </summary>
        private bool serviceShuttingDown;
        /// <summary>
        /// Replaced only by LoadConfigurationFile on the worker; UpdateIfDue treats null or an
        /// empty licence name as no seat.
        /// </summary>
        private LicenseSettings configuration;
        #endregion

        #region Constructor
        public AutoUpdaterService(string autoUpdaterConfigPath)
        {
            this.autoUpdaterConfigPath = autoUpdaterConfigPath;
        }
        #endregion

        private string configurationFilePath
        {
            get
            {
                return CommonPaths.SettingsXml;
            }
        }

        public void Start()
        {
            try
            {
                AutoUpdaterServiceLog.Info("auto updater service starting");

                this.serviceShuttingDown = false;
                // Queued before either thread starts, so it is the first task the worker runs, and
                // the first due check sees loaded settings.
                this.EnqueueTask(this.CreateLoadConfigurationTask());

                this.worker = new Thread(this.RunThread);
                this.worker.Start();

                // Checks every second whether the seat is due for an update.
                this.updateEnqueuer = new Thread(this.RunUpdateEnqueuer);
                this.updateEnqueuer.Start();

                // Set up last: if it fails, the exception is logged and both threads keep running
                // without change detection.
                this.InitializeConfigurationFileWatcher();
            }
            catch (Exception e)
            {
                AutoUpdaterServiceLog.ErrorFormat("Failed to start service: {0}", e);
            }
        }

        public void Stop()
        {
            AutoUpdaterServiceLog.Debug("auto updater service shutting down");

            this.serviceShuttingDown = true;
            this.watcher?.Dispose();
            // The null marker goes behind any pending tasks, so the worker finishes those before
            // it leaves its loop.
            this.EnqueueTask(null);
            this.worker?.Join();
            // May wait up to the enqueuer's one-second sleep before its loop sees the flag.
            this.updateEnqueuer?.Join();

            // Disposes the queue only after both threads that use it have ended.
            this.Dispose();
        }

        /// <summary>
        /// Updates the seat at once, whatever its schedule.
        /// </summary>
        /// <returns>The seat's new log, or an empty list when no licence is configured.</returns>
        public List<LicenseUpdateLog> UpdateAllLicenseSeatsNow()
        {
            string error;
            // Reads the file instead of using configuration, so a save that the watcher has not
            // reloaded yet is still used.
            var settings = LicenseSettings.LoadXml(this.configurationFilePath, out error);
            if (settings == null || string.IsNullOrEmpty(settings.LicenseName))
            {
                return new List<LicenseUpdateLog>();
            }

            lock (this.seatLocker)
            {
                // Ignores the schedule; UpdateSeat saves the next scheduled date, so the worker's
                // next due check sees this update.
                return new List<LicenseUpdateLog> { this.UpdateSeat(settings, LoadLog()) };
            }
        }

        /// <summary>
        /// Saves the given settings as the seat's, then updates it at once.
        /// </summary>
        public List<LicenseUpdateLog> UpdateAllSettingsSeatsNow(LicenseSettings settings)
        {
            string error;
            // Writing the file also fires the watcher, which queues a reload on the worker.
            settings.SaveXml(this.configurationFilePath, out error);
            if (error != null)
            {
                // The save error comes back as a log entry, and the server is not asked.
                return new List<LicenseUpdateLog> { new LicenseUpdateLog { LastError = error } };
            }

            return this.UpdateAllLicenseSeatsNow();
        }

        /// <summary>
        /// Has the licence server reread the licence file.
        /// </summary>
        /// <returns>The failure text, or null on success.</returns>
        public string RereadAllLicenseSeatsNow()
        {
            var lmutil = PathToFlexTool.LmUtil;
            var output = Cmd.Run(lmutil, $"lmreread -c \"{CommonPaths.LicensePath}\"", FileUtil.GetDirectoryFromFile(lmutil));
            if (output.Error != null)
            {
                return $"failed to run {lmutil}: {output.Error.Message}";
            }

            // Success is judged only by the text "lmreread successful" anywhere in the output,
            // ignoring case; otherwise the trimmed output is returned, an empty string when there
            // was none.
            return output.Stdout.IndexOf("lmreread successful", StringComparison.OrdinalIgnoreCase) >= 0 ? null : output.Stdout.Trim();
        }

        /// <summary>
        /// Due when the seat is updated automatically and its scheduled date has passed, or when it
        /// was never scheduled (no log yet, or a new certification).
        /// </summary>
        public static bool IsUpdateDue(LicenseSettings settings, LicenseUpdateLog log, DateTime now)
        {
            // Scheduled 10:00 and now 10:00:01 gives due; with AutoUpdateLicense false it is never
            // due, whatever the log.
            return settings.AutoUpdateLicense
                && (log == null || log.ScheduledUpdateDate == null || log.ScheduledUpdateDate <= now);
        }

        /// <summary>
        /// Asks the licence server for the seat's licence, schedules the next update and saves the log.
        /// </summary>
        private LicenseUpdateLog UpdateSeat(LicenseSettings settings, LicenseUpdateLog log)
        {
            string error;
            // Read on every update, so edits to this config apply without a restart; on a read
            // error the defaults of 7 days and 1 hour are used.
            var config = AutoUpdaterConfig.LoadFromFile(this.autoUpdaterConfigPath, out error);
            if (error != null)
            {
                AutoUpdaterServiceLog.Error(error);
            }

            log = log ?? new LicenseUpdateLog();
            var updated = LicenseUpdater.UpdateLicenseSeat(settings, log);
            // With the defaults, a success at 09:00 schedules 09:00 seven days later and a failure
            // schedules 10:00 the same day, both in local time as IsUpdateDue compares with
            // DateTime.Now.
            log.ScheduledUpdateDate = updated
                ? DateTime.Now.AddDays(config.UpdateIntervalDays)
                : DateTime.Now.AddHours(config.RetryIntervalHours);
            AutoUpdaterServiceLog.InfoFormat("license update {0}, next update {1}", updated ? "done" : "failed", log.ScheduledUpdateDate);

            // Saved after a failure too, so the retry time survives a restart.
            log.SaveToXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out error);
            if (error != null)
            {
                AutoUpdaterServiceLog.Error(error);
            }

            return log;
        }

        private static LicenseUpdateLog LoadLog()
        {
            string error;
            // A missing file gives null, which IsUpdateDue treats as due; the load error text is
            // not used.
            return File.Exists(CommonPaths.UpdateLogJsonOrXml)
                ? LicenseUpdateLog.LoadFromXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out error)
                : null;
        }

        private void UpdateIfDue()
        {
            if (this.configuration == null || string.IsNullOrEmpty(this.configuration.LicenseName))
            {
                return;
            }

            lock (this.seatLocker)
            {
                var log = LoadLog();
                // The log is read again inside the lock each time, so an update made through a
                // public method is seen.
                if (IsUpdateDue(this.configuration, log, DateTime.Now))
                {
                    this.UpdateSeat(this.configuration, log);
                }
            }
        }

        private void InitializeConfigurationFileWatcher()
        {
            // Watches only the settings file itself inside its directory.
            this.watcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(this.configurationFilePath),
                Filter = Path.GetFileName(this.configurationFilePath)
            };
            this.watcher.Changed += this.OnChangedConfiguration;
            this.watcher.Created += this.OnChangedConfiguration;
            this.watcher.Deleted += this.OnChangedConfiguration;
            // Editors that save by renaming a new file over the old one.
            this.watcher.Renamed += this.OnChangedConfiguration;
            this.watcher.EnableRaisingEvents = true;
        }

        private void OnChangedConfiguration(object sender, FileSystemEventArgs e)
        {
            ServiceTask loadLater = this.CreateLoadConfigurationTask();
            // Skips the change while shutting down or while a matching reload is already queued.
            if (this.serviceShuttingDown || this.HasTaskEnqueued(loadLater))
            {
                return;
            }

            AutoUpdaterServiceLog.Debug("configuration file change detected");

            // A save may come as several notifications: wait for them, then load once.
            this.EnqueueTask(new ServiceTask("await_further_filenotifications", delegate { Thread.Sleep(1000); }));
            // The reload waits behind the one-second sleep on the single worker, as do any tasks
            // queued after it.
            this.EnqueueTask(loadLater);
        }

        private ServiceTask CreateLoadConfigurationTask()
        {
            return new ServiceTask("load_configuration", this.LoadConfigurationFile);
        }

        private void LoadConfigurationFile()
        {
            AutoUpdaterServiceLog.InfoFormat("Loading configuration \"{0}\"", this.configurationFilePath);

            string error;
            // A load error is only logged, at Info level, and the returned value is stored as it
            // is.
            this.configuration = LicenseSettings.LoadXml(this.configurationFilePath, out error);
            if (error != null)
            {
                AutoUpdaterServiceLog.Info(error);
            }

            this.UpdateIfDue();
        }

        private void RunUpdateEnqueuer()
        {
            // The same instance is queued each time and not queued again while it still waits, so
            // a slow update does not pile up due checks.
            var updateIfDue = new ServiceTask("update_if_due", this.UpdateIfDue);
            while (!this.serviceShuttingDown)
            {
                if (!this.HasTaskEnqueued(updateIfDue))
                {
                    this.EnqueueTask(updateIfDue);
                }

                Thread.Sleep(1000);
            }
        }

        private bool HasTaskEnqueued(ServiceTask serviceTask)
        {
            // Checks a snapshot of the queue, which the worker may take from right after.
            return this.tasks.ToArray().Contains(serviceTask);
        }

        private void EnqueueTask(ServiceTask serviceTask)
        {
            this.tasks.Add(serviceTask);
        }

        private void RunThread()
        {
            // Blocks while the queue is empty and runs the tasks one at a time in the order they
            // were added.
            foreach (var task in this.tasks.GetConsumingEnumerable())
            {
                if (task == null)
                {
                    // null is the stop marker that Stop() enqueues.
                    break;
                }

                task.TaskAction();
            }
        }

        public void Dispose()
        {
            this.tasks.Dispose();
        }
    }
}
