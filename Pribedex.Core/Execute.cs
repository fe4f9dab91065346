using System.Diagnostics;

namespace Pribedex.Core
{
    /// <summary>
    /// Starts programs.
    /// </summary>
    public static class Execute
    {
        /// <summary>
        /// Whom a program runs as.
        /// </summary>
        public enum RunAs
        {
            /// <summary>
            /// The current user, with the current rights.
            /// </summary>
            CurrentUser,

            /// <summary>
            /// Elevated, through the shell's runas verb.
            /// </summary>
            Administrator
        }

        /// <summary>
        /// Whether to wait for a program to end.
        /// </summary>
        public enum WaitOrNot
        {
            Wait,
            DontWait
        }

        /// <summary>
        /// Starts a program and waits for it or not.
        /// </summary>
        /// <returns>
        /// The exit code, or 0 when not waiting.
        /// </returns>
        public static int ExecWaitOrNot(WaitOrNot wait, string cmd, string args, RunAs runas = RunAs.CurrentUser)
        {
            using (var process = Process.Start(CreateStartInfo(cmd, args, runas)))
            {
                if (wait == WaitOrNot.DontWait)
                {
                    return 0;
                }

                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts a program and waits for it.
        /// </summary>
        /// <returns>
        /// The exit code.
        /// </returns>
        public static int ExecWait(string cmd, string args, RunAs runas)
        {
            return ExecWaitOrNot(WaitOrNot.Wait, cmd, args, runas);
        }

        /// <summary>
        /// Starts a program without waiting for it.
        /// </summary>
        public static void Exec(string cmd, string args, RunAs runas)
        {
            ExecWaitOrNot(WaitOrNot.DontWait, cmd, args, runas);
        }

        /// <summary>
        /// Runs a program and returns what it wrote to standard output.
        /// </summary>
        public static string ExecWaitGetResult(string cmd)
        {
            var info = CreateStartInfo(cmd, string.Empty, RunAs.CurrentUser);
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static ProcessStartInfo CreateStartInfo(string cmd, string args, RunAs runas)
        {
            var info = new ProcessStartInfo(cmd, args ?? string.Empty);
            if (runas == RunAs.Administrator)
            {
                info.UseShellExecute = true;
                info.Verb = "runas";
            }
            else
            {
                info.UseShellExecute = false;
            }

            return info;
        }
    }
}
