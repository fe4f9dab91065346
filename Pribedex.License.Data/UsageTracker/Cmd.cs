/*
 * Runs an external program to completion and captures its standard output. ShittyRun returns plain
 * text, and on any exception it returns the exception message in place of output, so the two
 * cannot be told apart. Run returns an Output that keeps the captured text and a failure exception
 * in separate properties.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Pribedex.License.Data.UsageTracker
{
    public static class Cmd
    {
        /// <summary>
        /// Standard output is read to the end before WaitForExit. Waiting first could stall once
        /// the child fills the pipe buffer.
        /// </summary>
        public static string ShittyRun(string run, string args, string dir)
        {
            try
            {
                using (Process process = new Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = run,
                        Arguments = args,
                        WorkingDirectory = dir,
                    }
                })
                {
                    process.Start();
                    var result = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return result;
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        } 
        
        /// <summary>
        /// Collects output line by line through the OutputDataReceived event. Each received line is
        /// appended with a newline, so the text always ends in one.
        /// </summary>
        public static Output Run(string run, string args, string dir)
        {
            var info = new ProcessStartInfo();
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            // With standard input redirected, the child never reads from this process's console.
            info.RedirectStandardInput = true;
            info.UseShellExecute = false;
            info.FileName = run;
            info.Arguments = args;
            info.WorkingDirectory = dir;

            var outputBuilder = new StringBuilder();

            try
            {
                using (var server = new Process())
                {
                    server.StartInfo = info;
                    server.EnableRaisingEvents = true;

                    // The same handler is attached to both events. ErrorDataReceived only fires if
                    // standard error is redirected and read asynchronously, which this method does
                    // not set up.
                    DataReceivedEventHandler log = (sender, e) => { outputBuilder.AppendLine(e.Data); };
                    server.OutputDataReceived += log;
                    server.ErrorDataReceived += log;


                    server.Start();

                    server.BeginOutputReadLine();
                    // The parameterless WaitForExit also waits for the asynchronous output reads
                    // to finish. outputBuilder is therefore complete when it is read below.
                    server.WaitForExit();
                    server.CancelOutputRead();
                    string stdOut = outputBuilder.ToString();

                    return new Output { Stdout = stdOut };
                }
            }
            catch (Exception e)
            {
                return new Output {Error=e};
            }
        }

        /// <summary>
        /// Run sets Stdout on success and Error on failure. The other one stays null.
        /// </summary>
        public class Output
        {
            public Output()
            {
                Stdout = null;
                Error = null;
            }

            public string Stdout { get; set; }

            public Exception Error { get; set; }
        }

    }
}
