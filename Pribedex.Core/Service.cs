using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Pribedex.Core
{
    /// <summary>
    /// Class for handling Windows
    /// services.
    /// </summary>
    public static class Service
    {
        /// <summary>
        /// Restart's service
        /// </summary>
        /// <param name="serviceName">
        /// The service name.
        /// </param>
        public static void RestartService(string serviceName)
        {
            // The constructor does not check that the service exists. The first Status read throws
            // InvalidOperationException if it does not.
            using var sc = new ServiceController(serviceName);
            // Any pending transition is settled first, so the test below sees only Running, Paused
            // or Stopped.
            WaitForPending(sc);

            // A paused service is stopped before starting. A stopped one is only started.
            if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.Paused)
            {
                StopService(sc);
                WaitForServiceStatus(sc, ServiceControllerStatus.Stopped);
            }

            StartService(sc);
            WaitForServiceStatus(sc, ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Stops service
        /// </summary>
        /// <param name="sc">
        /// serviceController
        /// </param>
        private static void StopService(ServiceController sc)
        {
            // The name is quoted so that a name containing spaces stays a single argument.
            Run("sc", $"stop \"{ServiceName(sc)}\"");
            sc.Refresh();
        }

        /// <summary>
        /// Starts servive
        /// </summary>
        /// <param name="sc">
        /// serviceController
        /// </param>
        private static void StartService(ServiceController sc)
        {
            Run("sc", $"start \"{ServiceName(sc)}\"");
            sc.Refresh(); // otherwise we wont be able to get status
        }

        /// <summary>
        /// Gets service name
        /// </summary>
        /// <param name="sc">
        /// serviceController
        /// </param>
        /// <returns>
        /// The name of the service
        /// </returns>
        private static string ServiceName(ServiceController sc)
        {
            return sc.ServiceName;
        }

        /// <summary>
        /// Runs a command
        /// </summary>
        /// <param name="cmd">
        /// The command.
        /// </param>
        /// <param name="arguments">
        /// The arguments.
        /// </param>
        private static void Run(string cmd, string arguments)
        {
            var processStartInfo = new ProcessStartInfo();
            {
                processStartInfo.FileName = cmd;
                processStartInfo.Arguments = arguments;
                // The runas verb starts sc elevated through the shell, which can show a UAC
                // prompt. If the user declines, Process.Start throws Win32Exception. The exit code
                // of sc is never checked, so a failed command only shows up later as a timeout
                // while waiting for the status.
                processStartInfo.Verb = "runas";
            }

            using var process = new Process { StartInfo = processStartInfo };
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Waits for a pending service operation to finish
        /// </summary>
        /// <param name="sc">
        /// serviceController
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// On an unknown service status
        /// </exception>
        private static void WaitForPending(ServiceController sc)
        {
            // ServiceControllerStatus has exactly these seven values, so the default branch is
            // reached only for a value outside the enum.
            switch (sc.Status)
            {
                case ServiceControllerStatus.ContinuePending:
                    WaitForServiceStatus(sc, ServiceControllerStatus.Running);
                    break;
                case ServiceControllerStatus.PausePending:
                    WaitForServiceStatus(sc, ServiceControllerStatus.Paused);
                    break;
                case ServiceControllerStatus.StartPending:
                    WaitForServiceStatus(sc, ServiceControllerStatus.Running);
                    break;
                case ServiceControllerStatus.StopPending:
                    WaitForServiceStatus(sc, ServiceControllerStatus.Stopped);
                    break;
                case ServiceControllerStatus.Stopped:
                    break;
                case ServiceControllerStatus.Running:
                    break;
                case ServiceControllerStatus.Paused:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Waits for service status
        /// </summary>
        /// <param name="sc">
        /// serviceController
        /// </param>
        /// <param name="status">
        /// Servicecontroller status
        /// </param>
        private static void WaitForServiceStatus(ServiceController sc, ServiceControllerStatus status)
        {
            // 30 is an arbitrary chosen amount of time
            sc.WaitForStatus(status, TimeSpan.FromSeconds(30));
            // The wait above throws System.ServiceProcess.TimeoutException if the status is not
            // reached within 30 seconds. Refresh keeps later Status reads current.
            sc.Refresh();
        }
    }
}
