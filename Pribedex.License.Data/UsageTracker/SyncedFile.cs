/*
 * Serializes access to two files, the usage-over-time track file and the tracked-features status
 * file. Each has its own lock object, so work on one file never waits on the other. Loads and
 * saves run inside the lock and are retried on IOException, up to ten attempts one second apart.
 */
using System;
using System.IO;
using System.Threading;

namespace Pribedex.License.Data.UsageTracker
{
    public static class SyncedFile
    {
        static readonly TimeSpan SLEEP = TimeSpan.FromSeconds(1);
        /// <summary>
        /// These locks only coordinate threads in this process. Clashes with other processes
        /// surface as IOException and are handled by retrying.
        /// </summary>
        private static readonly object lockForUsageOverTime = new object();
        private static readonly object lockForTrackerStatus = new object();

        public static UsageOverTime LoadUsageOverTime()
        {
            return Get(lockForUsageOverTime, () =>
            {
                return UsageOverTimeSaved.Load(CommonPaths.PathToTrackFile);
            });
        }

        public static void SaveUsageOverTime(UsageOverTime usage)
        {
            Do(lockForUsageOverTime, () =>
            {
                UsageOverTimeSaved.Save(usage, CommonPaths.PathToTrackFile);
            });
        }

        public static bool UsageOverTimeExists()
        {
            return Get(lockForUsageOverTime, () => File.Exists(CommonPaths.PathToTrackFile));
        }


        public static TrackerStatus LoadTrackerStatus()
        {
            return Get(lockForTrackerStatus, () =>
            {
                return TrackerStatus.Load(CommonPaths.PathToTrackedFeatures);
            });
        }

        public static void SaveTrackerStatus(TrackerStatus status)
        {
            Do(lockForTrackerStatus, () =>
            {
                TrackerStatus.Save(status, CommonPaths.PathToTrackedFeatures);
            });
        }



        /// <summary>
        /// Returns the function's value. An IOException is retried after a one-second sleep taken
        /// outside the lock; the tenth failed attempt is rethrown. Other exception types propagate
        /// at once.
        /// </summary>
        static T Get<T>(object locker, Func<T> function)
        {
            int tries = 0;
            while (true)
            {
                try
                {
                    lock (locker)
                    {
                        return function();
                    }
                }
                catch (IOException e)
                {
                    if (ShouldRetry(e, ++tries))
                    {
                        Thread.Sleep(SLEEP);
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
        
        /// <summary>
        /// Catches every exception, but ShouldRetry only allows IOException. Anything else is
        /// rethrown on the first failure, as it is in Get.
        /// </summary>
        static void Do(object locker, Action function)
        {
            int tries = 0;
            while (true)
            {
                try
                {
                    lock (locker)
                    {
                        function();
                        return;
                    }
                }
                catch (Exception e)
                {
                    if (ShouldRetry(e, ++tries))
                    {
                        Thread.Sleep(SLEEP);
                        continue;
                    } 
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// tries counts failures, including the current one. The tenth failure returns false, so
        /// there are at most ten attempts and nine one-second waits.
        /// </summary>
        private static bool ShouldRetry(Exception exception, int tries)
        {
            if (tries >= 10) return false;
            return exception is IOException;
        }
    }
}
