/*
 * Saves a UsageOverTime as indented JSON and loads it back, copying it into parallel serializable
 * classes and back again through overloads of C. Save wraps the copied data in a JsonFile together
 * with a hash fed from the saved fields. Load rebuilds the in-memory object and then recomputes
 * that hash; on a mismatch it returns a fresh UsageOverTime holding only a damaged-file error
 * instead of the loaded data. Times of day and dates are copied field by field, while full
 * timestamps are stored as UTC ticks and turned back into local time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using static System.Environment;

namespace Pribedex.License.Data.UsageTracker
{
    public partial class UsageOverTimeSaved
    {
        public class User
        {
            [JsonProperty("name")]
            public string Name { get; internal set; }

            [JsonProperty("computer")]
            public string Computer { get; internal set; }

            [JsonProperty("version")]
            public string Version { get; internal set; }

            /// <summary>
            /// The Hash methods feed fields to the hasher in a fixed order. Changing which fields
            /// are fed, or their order, changes the hash, so files saved before the change fail the
            /// check in Load.
            /// </summary>
            internal void Hash(Hasher hasher)
            {
                hasher.Hash(Name);
                hasher.Hash(Computer);
                hasher.Hash(Version);
            }
        }
        public class Time
        {
            [JsonProperty("hour")]
            public int Hour;

            [JsonProperty("min")]
            public int Minute;

            [JsonProperty("sec")]
            public int Second;

            internal void Hash(Hasher hasher)
            {
                hasher.Hash(Hour);
                hasher.Hash(Minute);
                hasher.Hash(Second);
            }
        }
        public class DayInYear
        {
            [JsonProperty("year")]
            public int Year;

            [JsonProperty("month")]
            public int Month;

            [JsonProperty("day")]
            public int Day;

            internal void Hash(Hasher hasher)
            {
                hasher.Hash(Year);
                hasher.Hash(Month);
                hasher.Hash(Day);
            }
        }
        public class UsageSpan
        {
            [JsonProperty("start")]
            public Time Start;

            [JsonProperty("end")]
            public Time End;

            [JsonProperty("users")]
            public List<User> Users = new List<User>();

            internal void Hash(Hasher hasher)
            {
                Start.Hash(hasher);
                // Start is always fed, while End is fed only when present.
                if (End != null)
                {
                    End.Hash(hasher);
                }

                foreach (var u in this.Users)
                {
                    u.Hash(hasher);
                }
            }
        }
        public class Feature
        {
            [JsonProperty("name")]
            public string Name { get; internal set; }

            /// <summary>
            /// Index of the span still open when saved, or -1. It is restored unchanged, so that
            /// span can keep growing after a reload.
            /// </summary>
            [JsonProperty("open_index")]
            public int OpenIndex;

            /// <summary>
            /// Holds the day's peak user count, copied from MaxNumberOfUsers.
            /// </summary>
            [JsonProperty("current")]
            public int Current { get; set; }

            [JsonProperty("spans")]
            public List<UsageSpan> Spans = new List<UsageSpan>();

            public Feature()
            {
                this.Current = 0;
            }

            internal void Hash(Hasher hasher)
            {
                hasher.Hash(Name);
                foreach (var span in this.Spans)
                {
                    span.Hash(hasher);
                }

                hasher.Hash(OpenIndex);
                hasher.Hash(Current);
            }
        }
        public class FeatureList
        {
            [JsonProperty("date")]
            public DayInYear Date { get; internal set; }

            [JsonProperty("feaures")]
            public List<Feature> features = new List<Feature>();

            internal void Hash(Hasher hasher)
            {
                foreach (var f in features)
                {
                    f.Hash(hasher);
                }
                Date.Hash(hasher);
            }
        }
        public class MissingError
        {
            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("output")]
            public string Output { get; internal set; }

            internal void Hash(Hasher hasher)
            {
                hasher.Hash(Message);
                hasher.Hash(Output);
            }
        }
        public class MissingData
        {
            /// <summary>
            /// UTC ticks, as produced by C(DateTime).
            /// </summary>
            [JsonProperty("start")]
            public long Start { get; internal set; }

            [JsonProperty("end")]
            public long End { get; internal set; }

            [JsonProperty("errors")]
            public MissingError[] Errors { get; set; }

            internal void Hash(Hasher hasher)
            {
                hasher.Hash(Start);
                hasher.Hash(End);

                foreach (var e in this.Errors)
                {
                    e.Hash(hasher);
                }
            }


        }
    }

    public partial class UsageOverTimeSaved
    {
        public class JsonFile
        {
            /// <summary>
            /// Data and its hash sit side by side, so Load can recompute the hash from Data alone
            /// and compare.
            /// </summary>
            [JsonProperty("data")]
            public UsageOverTimeSaved Data { get; set; }

            [JsonProperty("hash")]
            public string Hash { get; set; }
        }
    }

    public partial class UsageOverTimeSaved
    {
        public UsageOverTimeSaved()
        {
            this.Missing = new List<MissingData>();
        }
        [JsonProperty("missing")]
        public List<MissingData> Missing { get; private set; }

        [JsonProperty("features")]
        public Dictionary<string, FeatureList> features = new Dictionary<string, FeatureList>();

        [JsonProperty("last_time")]
        public long? last;

        /// <summary>
        /// Pending errors are saved as a list. On load they pass through _AddLastError, so
        /// duplicate messages collapse to the first.
        /// </summary>
        [JsonProperty("last_error")]
        public List<MissingError> lastError = new List<MissingError>();

        /// <summary>
        /// Order: each day key with its feature list, then the missing records, then the last
        /// sample time if set, then the pending errors.
        /// </summary>
        private void Hash(Hasher hasher)
        {
            foreach (KeyValuePair<string, FeatureList> f in features)
            {
                hasher.Hash(f.Key);
                f.Value.Hash(hasher);
            }
            foreach (MissingData m in Missing)
            {
                m.Hash(hasher);
            }
            if (this.last.HasValue)
            {
                hasher.Hash(this.last.Value);
            }

            foreach (var err in this.lastError)
            {
                err.Hash(hasher);
            }
        }
    }

    public partial class UsageOverTimeSaved
    {
        /// <summary>
        /// Maps a nullable struct through convert. A null input stays null and convert is not
        /// called.
        /// </summary>
        static Tto? C<Tto, TFrom>(TFrom? from, Func<TFrom, Tto> convert) where Tto : struct where TFrom : struct
        {
            if (from.HasValue)
            {
                return convert(from.Value);
            }

            return null;
        }
        /// <summary>
        /// Converting to UTC first makes the stored ticks independent of the saving machine's time
        /// zone. C(long) reverses this into local time.
        /// </summary>
        static long C(DateTime t)
        {
            return t.ToUniversalTime().Ticks;
        }
        static DateTime C(long l)
        {
            return new DateTime(l, DateTimeKind.Utc).ToLocalTime();
        }
        static UsageOverTime.DayInYear C(UsageOverTimeSaved.DayInYear d)
        {
            if (d == null)
            {
                return null;
            }

            return new UsageOverTime.DayInYear
            {
                Year = d.Year,
                Month = d.Month,
                Day = d.Day
            };
        }
        static UsageOverTime.Time C(UsageOverTimeSaved.Time t)
        {
            if (t == null)
            {
                return null;
            }

            return new UsageOverTime.Time
            {
                Hour = t.Hour,
                Minute = t.Minute,
                Second = t.Second
            };
        }

        static UsageOverTimeSaved.DayInYear C(UsageOverTime.DayInYear d)
        {
            if (d == null)
            {
                return null;
            }

            return new UsageOverTimeSaved.DayInYear
            {
                Year = d.Year,
                Month = d.Month,
                Day = d.Day
            };
        }
        static UsageOverTimeSaved.Time C(UsageOverTime.Time t)
        {
            if (t == null)
            {
                return null;
            }

            return new UsageOverTimeSaved.Time
            {
                Hour = t.Hour,
                Minute = t.Minute,
                Second = t.Second
            };
        }



        /// <summary>
        /// A missing file gives an empty UsageOverTime rather than an error.
        /// </summary>
        public static UsageOverTime Load(string file)
        {
            if (File.Exists(file) == false)
            {
                return new UsageOverTime();
            }

            var fileJson = Json.Read<JsonFile>(file);

            var data = fileJson.Data;

            var result = new UsageOverTime();

            // Everything is converted before the hash check, and this work is discarded on a
            // mismatch.
            foreach (KeyValuePair<string, FeatureList> f in data.features)
            {
                result.features.Add(f.Key, C(f.Value));
            }

            foreach (var m in data.Missing)
            {
                result.Missing.Add(C(m));
            }

            // Stays null when no valid sample time was saved.
            result.last = C<DateTime, long>(data.last, (v) =>
            {
                return C(v);
            });

            foreach (var v in data.lastError)
            {
                result._AddLastError(C(v));
            }

            // The hash is recomputed from the deserialized saved data, which has the same shape
            // that Save hashed.
            string h = CalculateHash(fileJson.Data);
            if (fileJson.Hash != h)
            {
                // On a mismatch nothing loaded is kept: the result has no features, no last time
                // and one missing record at the current time.
                var errorResult = new UsageOverTime();

                var err = new UsageOverTime.MissingError
                {
                    Message = "file damaged or changed",
                };
                var errs = new UsageOverTime.MissingError[] { err };
                errorResult.Missing.Add(
                    new UsageOverTime.MissingData
                    {
                        Start = DateTime.Now,
                        End = DateTime.Now,
                        Errors = errs,
                    });

                return errorResult;
            }
            return result;
        }
        //MissingError
        static UsageOverTime.MissingError C(UsageOverTimeSaved.MissingError e)
        {
            return new UsageOverTime.MissingError
            {
                Message = e.Message,
                Output = e.Output
            };
        }

        //MissingData
        static UsageOverTime.MissingData C(MissingData m)
        {
            // Ticks go back to a local DateTime through C(long).
            return new UsageOverTime.MissingData
            {
                Start = C(m.Start),
                End = C(m.End),
                Errors = m.Errors.Select(x => C(x)).ToArray(),
            };
        }

        //FeatureList
        static UsageOverTime.FeatureList C(FeatureList f)
        {
            return new UsageOverTime.FeatureList
            {
                Date = C(f.Date),
                Features = f.features.Select(x => C(x)),
            };
        }
        //Feature
        static UsageOverTime.Feature C(UsageOverTimeSaved.Feature f)
        {
            // The saved peak restores MaxNumberOfUsers and OpenIndex is kept, so Feature.Add
            // continues the open span after a reload.
            return new UsageOverTime.Feature
            {
                Name = f.Name,
                OpenIndex = f.OpenIndex,
                MaxNumberOfUsers = f.Current,
                Spans = f.Spans.Select(u => C(u)).ToList(),
            };
        }
        //UsageList
        static UsageOverTime.UsageSpan C(UsageOverTimeSaved.UsageSpan f)
        {
            // Built through the two-argument constructor; the Users list set here replaces the
            // empty list that constructor creates.
            return new UsageOverTime.UsageSpan(C(f.Start), C(f.End))
            {
                Users = f.Users.Select(u => C(u)).ToList(),
            };
        }

        //User
        static UsageOverTime.User C(User u)
        {
            return new UsageOverTime.User
            {
                Computer = u.Computer,
                Name = u.Name,
                Version = u.Version
            };
        }

        public static void Save(UsageOverTime src, string file)
        {
            var data = new UsageOverTimeSaved();
            foreach (KeyValuePair<string, UsageOverTime.FeatureList> f in src.features)
            {
                data.features.Add(f.Key, C(f.Value));
            }

            foreach (var m in src.Missing)
            {
                data.Missing.Add(C(m));
            }

            // A null last time stays null; otherwise it is stored as UTC ticks.
            data.last = C<long, DateTime>(src.last, (x) => C(x));

            // Only the dictionary's values are saved. The message keys are rebuilt from each
            // error's message on load.
            foreach (var k in src.lastError)
            {
                data.lastError.Add(C(k.Value));
            }

            // The hash is taken over the saved form rather than over src, so Load can reproduce it
            // from the file's Data.
            var j = new JsonFile
            {
                Data = data,
                Hash = CalculateHash(data)
            };
            Json.Write(file, j, Formatting.Indented);
        }

        private static string CalculateHash(UsageOverTimeSaved usage)
        {
            // The hasher is fed in the order set by the Hash methods, and HashCode gives the
            // result as the string stored in the file.
            Hasher hasher = new Hasher();
            usage.Hash(hasher);
            return hasher.HashCode;
        }


        /// <summary>
        /// Start and End become UTC ticks, and each error is copied with its message and output.
        /// </summary>
        static MissingData C(UsageOverTime.MissingData m)
        {
            return new UsageOverTimeSaved.MissingData
            {
                Start = C(m.Start),
                End = C(m.End),
                Errors = m.Errors.Select(x => C(x)).ToArray(),
            };
        }
        static MissingError C(UsageOverTime.MissingError m)
        {
            return new UsageOverTimeSaved.MissingError
            {
                Message = m.Message,
                Output = m.Output,
            };
        }
        static FeatureList C(UsageOverTime.FeatureList value)
        {
            // Features become a list in dictionary enumeration order. The lower-cased keys are not
            // saved; the Features setter rebuilds them from the names on load.
            return new UsageOverTimeSaved.FeatureList
            {
                Date = C(value.Date),
                features = value.Features.Select(x => C(x)).ToList(),
            };
        }
        static Feature C(UsageOverTime.Feature f)
        {
            return new Feature
            {
                Current = f.MaxNumberOfUsers,
                OpenIndex = f.OpenIndex,
                Name = f.Name,
                Spans = f.Spans.Select(x => C(x)).ToList(),
            };
        }
        static UsageSpan C(UsageOverTime.UsageSpan f)
        {
            return new UsageSpan
            {
                Start = C(f.Start),
                End = C(f.End),
                Users = f.Users.Select(x => C(x)).ToList(),
            };
        }
        static User C(UsageOverTime.User x)
        {
            return new User
            {
                Computer = x.Computer,
                Name = x.Name,
                Version = x.Version,
            };
        }
    }
}
