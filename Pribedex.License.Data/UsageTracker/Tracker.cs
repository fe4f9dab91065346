/*
 * Runs the license manager utility's status command against the shared license path at most once
 * per interval and parses its standard output into current usage. The result is kept in
 * LatestTrackInformation and also saved as a tracker status. RunCheckOrNot gates the run by
 * elapsed time and ForceRunCheck skips that gate; both reset the timestamp before running the
 * command.
 */
using Newtonsoft.Json;
using Pribedex.License.Data;
using System;
using System.IO;

namespace Pribedex.License.Data.UsageTracker
{
    public class Tracker
    {
        public string LmUtilPath { get; set; }

        public string LicensePath
        {
            get
            {
                return CommonPaths.LicensePath;
            }

        }


        public TrackedFeatures LatestTrackInformation { get; set; }

        /// <summary>
        /// Start of the current interval. It is set at construction, so the first gated check waits
        /// one full interval.
        /// </summary>
        DateTime latest = DateTime.Now;
        public bool RunCheckOrNot(TimeSpan time)
        {
            var t = DateTime.Now;
            var limit = latest + time;
            
            // Example: with a 5-minute interval and the last run at 10:00, a call at 10:03 returns
            // false without running, and a call at 10:05 runs.
            if (t.CompareTo(limit) < 0)
            {
                return false;
            }

            ForceRunCheck();
            return true;
        }

        public void ForceRunCheck()
        {
            var t = DateTime.Now;
            latest = t;
            RunCheck(t);
        }

        private void RunCheck(DateTime t)
        {
            System.GC.Collect();

            var output = RunStatCmd();

            // Blank or whitespace output gives a null Usage, which UsageOverTime.Add treats as a
            // sample without parsed usage.
            var report = string.IsNullOrWhiteSpace(output.Stdout)
                ? null
                : CurrentUsageParser.Parse(output.Stdout);

            LatestTrackInformation = new TrackedFeatures
            {
                Time = t,
                Output = output,
                Usage = report,
            };

            SyncedFile.SaveTrackerStatus(TrackerStatus.Create(this.LatestTrackInformation));
        }

        private Cmd.Output RunStatCmd()
        {
            var newWorkingDir = "C" + Path.VolumeSeparatorChar + Path.DirectorySeparatorChar;
            var arguments = string.Format("lmstat -asecf -S pribedex -c \"{0}\"", LicensePath);
            return Cmd.Run(LmUtilPath, arguments, newWorkingDir);
        }
    }
}
