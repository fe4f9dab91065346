/*
 * Keeps the licence settings and update log read from disk in step with the UI, and passes licence
 * operations to the client. The constructor starts a background queue, watches the settings and
 * update-log files, repairs a missing MAC and then loads both files. Each later change to either
 * file queues a delayed reload on that queue, so LoadSettings can also run off the calling thread.
 * Loaded values go through the LicenseSettings and UpdateLog setters, which raise change events
 * only for a different instance and send exceptions thrown by subscribers to the fatal handler.
 * Depending on the method, client failures surface as thrown exceptions, the Error event or a
 * returned message.
 */
using System;
using System.IO;
using Pribedex.License.Data;
using System.Threading;
using QualeTec.Logic;

namespace QualeTec.Views
{
    public class SoftwareLicenseUpdateHandler : IDisposable
    {
        #region Delegates

        public delegate void ErrorHandler(Exception err);

        public delegate void LicenseSettingsChangedHandler();

        public delegate void OkHandler(bool fromGui);

        public delegate void UpdateLogChangedHandler();

        #endregion Delegates

        #region Fields

        /// <summary>
        /// Receives exceptions thrown by subscribers of the change events. When it is null, those
        /// exceptions are dropped.
        /// </summary>
        private readonly Action<Exception> fatalErrorHandler;

        /// <summary>
        /// Queue on which reloads run after file notifications. It is started in the constructor
        /// and disposed in Dispose.
        /// </summary>
        private readonly QueueTaskRunner
            backgroundRunner;

        private LicenseSettings licenseSettings;

        private LicenseUpdateLog updateLog;

        #endregion Fields

        #region Constructors

        public SoftwareLicenseUpdateHandler(Action<Exception> fatalErrorHandler)
        {
            this.fatalErrorHandler = fatalErrorHandler;
            // Started before the watchers exist, since any file notification enqueues onto it.
            backgroundRunner = new QueueTaskRunner();
            backgroundRunner.Start();
            // Both files share one handler, so a change to either one reloads both.
            AddFileWatcher(CommonPaths.SettingsXml, OnChangedConfigurationFiles);
            AddFileWatcher(CommonPaths.UpdateLogJsonOrXml, OnChangedConfigurationFiles);
            // A licence file whose settings lost their MAC (an uninstall may have removed it) gets
            // the MAC registered back before the settings are loaded.
            RegisterLocalLicenseSettings();
            // Runs after the repair, so the MAC it saved is part of what gets loaded. This reads
            // both files again and falls back to empty objects.
            LoadSettings();
        }

        #endregion Constructors

        #region Events

        public event ErrorHandler Error;

        public event LicenseSettingsChangedHandler LicenseSettingsChanged;

        public event OkHandler Ok;

        public event UpdateLogChangedHandler UpdateLogChanged;

        #endregion Events

        #region Properties

        /// <summary>
        /// Folder of the licence file, taken from its full path.
        /// </summary>
        public string LicenseFolder => Path.GetDirectoryName(CommonPaths.LicensePath);

        public LicenseSettings LicenseSettings
        {
            get => licenseSettings;
            set
            {
                // Reference comparison: assigning the same instance does nothing, while a freshly
                // loaded but identical object still raises LicenseSettingsChanged.
                if (!ReferenceEquals(licenseSettings, value))
                {
                    licenseSettings = value;
                    try
                    {
                        OnLicenseSettingsChanged();
                    }
                    catch (Exception e)
                    {
                        // A throwing subscriber goes to the fatal handler instead of out of the
                        // setter, so callers such as LoadSettings carry on.
                        OnFatalError(e);
                    }
                }
            }
        }

        public LicenseUpdateLog UpdateLog
        {
            get => updateLog;
            // Private, so only the load paths in this class replace the log.
            private set
            {
                if (!ReferenceEquals(updateLog, value))
                {
                    updateLog = value;
                    try
                    {
                        OnUpdateLogChanged();
                    }
                    catch (Exception e)
                    {
                        OnFatalError(e);
                    }
                }
            }
        }

        #endregion Properties

        #region Methods

        public void Dispose()
        {
            // Disposes only the background queue.
            backgroundRunner.Dispose();
        }

        public void CertifyComputer(string serverUrl, string licenseName, string licenseKey, MacAddress amac, bool autoUpdate)
        {
            // choose mac.
            var mac = amac;
            // An automatic choice is replaced by a detected adapter before the request, so the
            // settings sent hold a concrete MAC name and address.
            if (mac.IsAutomatic())
            {
                mac = MacAddress.GetAutomaticMacAddressOrThrow();
            }

            // The settings built here are what the client certifies. They are not assigned to
            // LicenseSettings here.
            var ls = new LicenseSettings { AutoUpdateLicense = autoUpdate, LicenseName = licenseName, MacName = mac.Name, MacAddress = mac.GetFlexeraCompatibleMac(), ServerUrl = serverUrl };

            // YesNoFunction is the prompt the client can use to ask whether to restart the backend
            // service.
            var ret = Client.CertifyComputer(ls, licenseKey, YesNoFunction, RestartExceptionAction);
            if (ret.Result != CertificationResponse.ResultStatus.Success)
            {
                // Any status other than Success becomes an exception carrying the service's error
                // text. Ok is raised only after success.
                throw new Exception(ret.Error);
            }

            // true marks the certification as started from the GUI.
            OnOk(true);
        }

        private void RestartExceptionAction(Exception obj)
        {
        }

        private bool YesNoFunction()
        {
            // Returns true unless the user answers No.
            return !(System.Windows.MessageBox.Show("The backend service seems to down, do you want to restart it?",
                "Restart?", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No);
        }

        /// <returns>Null os result is ok.</returns>
        public string UpdateSettings(LicenseSettings settings)
        {
            // Success returns null and any other status returns the service's error text, so
            // callers test for null. Nothing is thrown for a failed status.
            var ret = Client.UpdateSettings(settings, YesNoFunction, RestartExceptionAction);
            if (ret.Result != UpdateSettingsResponse.ResultStatus.Success)
            {
                return ret.Error;
            }

            return null;
        }

        public void LoadSettings()
        {
            //update log can be loaded from settings + xml
            if (File.Exists(CommonPaths.UpdateLogJsonOrXml))
            {
                string loaderr;
                // A load error is reported through Error but does not stop loading. Whatever
                // LoadFromXmlOrJson returned, possibly null, is still assigned.
                UpdateLog = LicenseUpdateLog.LoadFromXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out loaderr);
                if (loaderr != null)
                {
                    OnError(new Exception(loaderr));
                }
            }

            // A missing file or a null load leaves an empty log, so UpdateLog is not null once
            // this method returns.
            if (UpdateLog == null)
            {
                UpdateLog = new LicenseUpdateLog();
            }

            if (File.Exists(CommonPaths.SettingsXml))
            {
                string lserr;
                // Same pattern as the log: an error is reported and the returned value is assigned
                // anyway.
                LicenseSettings =
                    LicenseSettings.LoadXml(CommonPaths.SettingsXml, out lserr);
                if (lserr != null)
                {
                    OnError(new Exception(lserr));
                }
            }

            // Ensures LicenseSettings is not null on return, whether the file was missing or its
            // load returned null.
            if (licenseSettings == null)
            {
                LicenseSettings = new LicenseSettings();
            }
        }

        /// <summary>
        /// Splits the trimmed code at its last slash into name and key, and accepts it only when
        /// both pass validation; on failure both outputs are empty strings. Example: " team/abc123
        /// " gives name "team" and key "abc123" if valid, "a/b/c" splits into "a/b" and "c", and a
        /// code with no slash returns false at once. Input must be non-null, because Trim is called
        /// on it.
        /// </summary>
        public static bool ParseActivationCode(string theActivationCode, out string licenseName, out string licenseKey)
        {
            string activationCode = theActivationCode.Trim();
            int index = activationCode.LastIndexOf('/');
            if (index == -1)
            {
                licenseName = string.Empty;
                licenseKey = string.Empty;
                return false;
            }

            string lc = activationCode.Substring(0, index);
            string lk = activationCode.Substring(index + 1);

            if (Helpers.ValidateLicenseName(lc, out string newLic)
                && Helpers.ValidateLicenseKey(lk))
            {
                licenseName = lc;
                licenseKey = lk;
                return true;
            }

            licenseName = string.Empty;
            licenseKey = string.Empty;
            return false;
        }

        public void UpdateLicenseNow()
        {
            try
            {
                // An error text from the service, or any exception from the call, is raised
                // through Error and then rethrown, so the caller must handle it as well.
                var result = Client.UpdateLicenseSeatsNow(YesNoFunction, RestartExceptionAction);
                if (!string.IsNullOrEmpty(result.Error))
                {
                    throw new Exception(result.Error);
                }
            }
            catch (Exception ex)
            {
                OnError(ex);
                throw;
            }
        }

        public void RereadLicenseNow()
        {
            try
            {
                // Same error handling as UpdateLicenseNow, here for rereading the seats.
                var result = Client.RereadLicenseSeatsNow(YesNoFunction, RestartExceptionAction);
                if (!string.IsNullOrEmpty(result.Error))
                {
                    throw new Exception(result.Error);
                }
            }
            catch (Exception ex)
            {
                OnError(ex);
                throw;
            }
        }

        private void AddFileWatcher(string filePath, FileSystemEventHandler handler)
        {
            // Watches a single file by filtering its folder on the file name. FileSystemWatcher
            // raises its events on thread-pool threads, not on the UI thread.
            var watcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(filePath),
                Filter = Path.GetFileName(filePath)
            };
            watcher.Changed += handler;

            // doesnt matter, call same on "created" and "deleted"
            watcher.Created += handler;
            watcher.Deleted += handler;
            watcher.EnableRaisingEvents = true;
        }

        private void OnChangedConfigurationFiles(object sender, FileSystemEventArgs e)
        {
            // One save can produce a burst of notifications. If the runner reports the load task
            // still queued, the burst is already covered and nothing is added. Otherwise a
            // one-second wait goes ahead of the load, so later notifications in that second find
            // the load still queued and return.
            var afterchange = new QueueTaskRunner.Task("load_configuration", LoadSettings);
            var waitfornoiseevents = new QueueTaskRunner.Task("await_further_filenotifications", () => Thread.Sleep(1000));
            if (backgroundRunner.HasTaskEnqueued(afterchange))
            {
                return;
            }
            //enaque two things to prevent noise, the second we kill quickly if third msg arrives within time before first.
            backgroundRunner.EnqueueTask(waitfornoiseevents);
            backgroundRunner.EnqueueTask(afterchange);
        }

        private void OnError(Exception exception)
        {
            // Raises Error when there are subscribers; with none, the exception is dropped.
            if (Error != null)
            {
                Error(exception);
            }
        }

        private void OnLicenseSettingsChanged()
        {
            if (LicenseSettingsChanged != null)
            {
                LicenseSettingsChanged();
            }
        }

        private void OnOk(bool fromGui)
        {
            if (Ok != null)
            {
                Ok(fromGui);
            }
        }

        private void OnUpdateLogChanged()
        {
            if (UpdateLogChanged != null)
            {
                UpdateLogChanged();
            }
        }

        private void OnFatalError(Exception exception)
        {
            if (fatalErrorHandler != null)
            {
                fatalErrorHandler(exception);
            }
        }
        /// <summary>
        /// Returns false without changing state when the licence file or the settings file is
        /// missing. Otherwise it loads both files through the setters, so change events already
        /// fire during construction. When the loaded settings have an empty MAC, it stores the
        /// detected adapter's MAC and name and writes the settings file back.
        /// </summary>
        private bool RegisterLocalLicenseSettings()
        {
            //if user activated and we unstalled we might have lost this information
            //register stuff back to "xml" files so that they may used for updating again. (if unistaller have failed for some reason)
            //we cant store on "json" files because user might have updated so that cert is now not present.
            if (!File.Exists(CommonPaths.LicensePath) || !File.Exists(CommonPaths.SettingsXml))
            {
                return false; // no license present, can do nothing.
            }

            string lserr;
            // Load errors are reported through Error and loading continues.
            LicenseSettings = LicenseSettings.LoadXml(CommonPaths.SettingsXml, out lserr);
            if (lserr != null)
            {
                this.OnError(new Exception(lserr));
            }

            string logerr;
            UpdateLog = LicenseUpdateLog.LoadFromXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out logerr);
            if (logerr != null)
            {
                this.OnError(new Exception(logerr));
            }

            if (this.LicenseSettings != null && string.IsNullOrEmpty(LicenseSettings.MacAddress))
            {
                //user probably uninstalled 2.x as we have a license file but not these settings files
                //we hope user uninstalled and at the same time get new mac? (what else to do)
                var autodetectmac = MacAddress.GetAutomaticMacAddressNoWarning();
                LicenseSettings.MacAddress = autodetectmac.Mac;
                LicenseSettings.MacName = autodetectmac.Name;
                string err = null;
                // Writing the settings file can trigger the watcher added in the constructor and
                // queue a reload. A save error throws out of the constructor.
                LicenseSettings.SaveXml(CommonPaths.SettingsXml, out err);
                if (err != null)
                {
                    throw new Exception(err);
                }
            }

            // true means both files existed, whether or not a repair was needed.
            return true;
        }
        #endregion Methods
    }
}
