/*
 * Serializable snapshot of one tracker run, written and read as indented JSON: the sample time,
 * the command's output and the parsed usage. Create copies a TrackedFeatures and reduces the
 * command's exception to its message, so the snapshot holds only plain data.
 */
using System;

using Newtonsoft.Json;

namespace Pribedex.License.Data.UsageTracker
{
    public partial class TrackerStatus
    {
        [JsonProperty("time")]
        public DateTime Time { get; set; }

        [JsonProperty("output")]
        public OutputData Output { get; set; }

        public class OutputData
        {
            /// <summary>
            /// The setters are internal, so code outside this assembly gets these values only from
            /// Create or from deserialization.
            /// </summary>
            [JsonProperty("stdout")]
            public string Stdout { get; internal set; }

            [JsonProperty("error")]
            public string Error { get; internal set; }
        }

        [JsonProperty("usage")]
        public CurrentUsage Usage { get; set; }
    }
    public partial class TrackerStatus
    {
        internal static void Save(TrackerStatus status, string file)
        {
            Json.Write(file, status, Formatting.Indented);
        }

        internal static TrackerStatus Load(string file)
        {
            return Json.Read<TrackerStatus>(file);
        }

        internal static TrackerStatus Create(TrackedFeatures src)
        {
            return new TrackerStatus
            {
                Output = CreateOutput(src.Output),
                Time = src.Time,
                Usage = src.Usage,
            };
        }

        private static OutputData CreateOutput(Cmd.Output output)
        {
            return new OutputData
            {
                Stdout = output.Stdout,
                Error = CreateError(output.Error),
            };
        }

        /// <summary>
        /// A null exception yields a null error string. Otherwise only the message is kept, so the
        /// stack trace and inner exceptions are lost.
        /// </summary>
        private static string CreateError(Exception error)
        {
            if (error == null)
            {
                return null;
            }
            return error.Message;
        }
    }
}
