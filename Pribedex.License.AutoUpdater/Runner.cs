/*
 * Hosts the license auto-updater. Start builds the communication, update and usage-tracking
 * services around one config path, links the pipe service's events to the updater service, and
 * runs each service's blocking Start on its own thread. Stop asks all three to stop and then joins
 * their threads. The class also picks which log4net config file to use.
 */
using System;
using System.IO;

using log4net;

using Pribedex.Core;

namespace Pribedex.License.AutoUpdater
{
	public class Runner
	{
		private static readonly ILog RunnerLog = LogManager.GetLogger("license.autoupdater");


		/// <summary>
		/// Prefers log4net.config under common application data. If that file is absent, it first
		/// tries to copy the file called name from the application base directory there; if the
		/// copy fails, the base-directory file is returned. For example, with name "service.config"
		/// the copy is saved as log4net.config, and later runs use that copy even if the original
		/// changes.
		/// </summary>
		static public string GetLog4NetConfigPath(string name)
		{
			string log4netCommondataPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "PribeDex", "LicenseAutoUpdater", "log4net.config");
			string log4netInWorkingDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
			if (!File.Exists(log4netCommondataPath))
			{
				RunnerLog.InfoFormat("Copying {0} to {1}", log4netInWorkingDir, log4netCommondataPath);

				try
				{
					FileUtil.MakeSurePathToFileExist(log4netCommondataPath);

					File.Copy(log4netInWorkingDir, log4netCommondataPath);
				}
				catch (Exception)
				{
					RunnerLog.WarnFormat("Failed to copy log file from {0} to {1}", log4netInWorkingDir, log4netCommondataPath);
				}
			}

			string chosenLog4Net = log4netInWorkingDir;

			if (File.Exists(log4netCommondataPath))
			{
				chosenLog4Net = log4netCommondataPath;
			}

			return chosenLog4Net;
		}

		private CommunicationService communicationService;
		private System.Threading.Thread communicationServiceThread;
		private AutoUpdaterService updaterService;
		private UsageTrackerService trackerService;
		private System.Threading.Thread updaterServiceThread;
		private System.Threading.Thread trackerServiceThread;

		public void Start()
		{
			RunnerLog.Info("starting service");

			try
			{
				// create config
				var autoUpdaterConfigPath = new PathBuilder(Environment.SpecialFolder.CommonApplicationData)
					.Directories("PribeDex", "LicenseAutoUpdater").Create().File("autoupdater", "config");
				// initialize services
				communicationService = new CommunicationService(autoUpdaterConfigPath);
				updaterService = new AutoUpdaterService(autoUpdaterConfigPath);
				trackerService = new UsageTrackerService();

				// The events are wired before any thread starts, so no pipe request can find them
				// unsubscribed and get a MISSING_..._DELEGATE error.
				communicationService.RereadAllLicenseSeatsNow += delegate {return updaterService.RereadAllLicenseSeatsNow(); };
				communicationService.UpdateAllLicenseSeatsNow += delegate {return updaterService.UpdateAllLicenseSeatsNow(); };
				communicationService.UpdateAllSettingsSeatsNow	+= delegate (Data.LicenseSettings settings) {return updaterService.UpdateAllSettingsSeatsNow(settings); };

				// create threads
				this.communicationServiceThread = new System.Threading.Thread(communicationService.Start);
				this.updaterServiceThread = new System.Threading.Thread(updaterService.Start);
				this.trackerServiceThread = new System.Threading.Thread(trackerService.Start);

				// start threads
				communicationServiceThread.Start();
				updaterServiceThread.Start();
				trackerServiceThread.Start();
			}
			catch (Exception ex)
			{
				RunnerLog.Error(ex.Message);
				throw;
			}
		}

		public void Stop()
		{
			RunnerLog.Info("shutting down");

			try
			{
				trackerService.Stop();
				updaterService.Stop();
				// Each Stop only signals; the joins below wait for the loops to end. An exception
				// from any call skips the remaining stops and joins.
				communicationService.Stop();

				// wait for threads
				this.communicationServiceThread.Join();
				this.updaterServiceThread.Join();
				this.trackerServiceThread.Join();
			}
			catch (Exception ex)
			{
				RunnerLog.Debug(ex.Message);
			}
		}
	}
}
