/*
 * One timestamped sample: the raw command Output and the CurrentUsage parsed from it.
 */
using System;

namespace Pribedex.License.Data.UsageTracker
{
    public class TrackedFeatures
    {
        public DateTime Time { get; set; }

        public Cmd.Output Output { get; set; }

        public CurrentUsage Usage { get; set; }
    }
}
