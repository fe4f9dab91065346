using System;
using System.IO;

namespace Pribedex.Core
{
    /// <summary>
    /// Writes the log file under Settings.LogFolder.
    /// </summary>
    public static class Logger
    {
        private static readonly object Lock = new object();

        /// <summary>
        /// Gets or sets a value indicating whether debug information is requested.
        /// </summary>
        public static bool DebugInformationIsRequested { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a non-fatal error is thrown instead of logged.
        /// </summary>
        public static bool FatalWarnings { get; set; }

        /// <summary>
        /// Writes a line to the log.
        /// </summary>
        public static void Log(string text)
        {
            lock (Lock)
            {
                var file = Settings.LogFolder.Create().File("log.txt");
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// Reports an error that does not stop the work.
        /// </summary>
        public static void ReportNonfatalError(string text)
        {
            ReportNonfatalError(new Exception(text));
        }

        /// <summary>
        /// Reports an error that does not stop the work.
        /// </summary>
        public static void ReportNonfatalError(Exception ex)
        {
            if (FatalWarnings)
            {
                throw ex;
            }

            Log("Error: " + ExceptionUtil.GenerateString(ex));
        }
    }
}
