/*
 * Sets up logging, quits if HashValidator rejects the build hash, then starts a Runner after
 * registering a console control handler that stops it.
 */
using System.IO;
using System.Runtime.InteropServices;
using log4net;

namespace Pribedex.License.AutoUpdater.ConsoleServer
{
	static class Program
	{
		private static readonly ILog ConsoleServerLog = LogManager.GetLogger("consoleserver");

		delegate bool ShutdownHandler(uint ctrlType);
		
		/// <summary>
		/// Static so the delegate handed to native code is not garbage collected.
		/// </summary>
		private static ShutdownHandler shutdownHandler;
		
		[DllImport("Kernel32")]
		private static extern bool SetConsoleCtrlHandler(ShutdownHandler handler, bool add);

		private static void Main(string[] args)
		{
			log4net.Config.XmlConfigurator.Configure(new FileInfo(Runner.GetLog4NetConfigPath("log4net_console.config")));
			if(!HashValidator.IsValid(GeneratedData.BuildHash))
			{
				ConsoleServerLog.Fatal("Hash validation failed, unable to start service");
				return;
			}

			ConsoleServerLog.Info("starting console server");

			Runner runner = new Runner();

			shutdownHandler += ctrlType =>
			{
				runner.Stop();
				// False passes the event on, usually to the default handler that ends the process.
				return false;
			};
			
			SetConsoleCtrlHandler(shutdownHandler, true);

			runner.Start();
		}
	}
}
