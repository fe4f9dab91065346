/*
 * The result model CurrentUsageParser builds from licence server status text, with Json.NET names
 * for serialization. Equality and ToString on the nested types are reflective and come from
 * Reflect.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pribedex.License.Data.UsageTracker
{
    public class CurrentUsage
    {
        [JsonProperty("is_valid")]
        public bool Valid { get; internal set; }

        [JsonProperty("found_pribedex")]
        public bool FoundPribedex { get; internal set; }

        /// <summary>
        /// Features are added in the order they appear in the vendor section.
        /// </summary>
        [JsonProperty("features")]
        public readonly List<Feature> Features = new List<Feature>();

        public class Feature
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("number_of_users")]
            public int NumberOfUsers { get; set; }

            [JsonProperty("users")]
            public List<User> Users { get; set; }

            public Feature()
            {
                // Starts empty so the parser can append users without a null check.
                Users = new List<User>();
            }

            /// <summary>
            /// Gives the type name followed by each public member, for example "Feature: Name='f1',
            /// NumberOfUsers=1, Users=[1: User: ...]".
            /// </summary>
            public override string ToString()
            {
                return Reflect.ToString(this);
            }

            /// <summary>
            /// Equal when obj is a Feature whose public properties and fields all match. The Users
            /// lists are compared element by element.
            /// </summary>
            public override bool Equals(object obj)
            {
                return Reflect.IsEqual(this, obj);
            }
        }

        public class User
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("computer")]
            public string Computer { get; set; }

            [JsonProperty("display")]
            public string Display { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// The start time carries month, day, hour and minute only, with no year or seconds.
            /// </summary>
            [JsonProperty("start_day")]
            public int StartDay { get; set; }

            [JsonProperty("start_month")]
            public int StartMonth { get; set; }

            [JsonProperty("start_hour")]
            public int StartHour { get; set; }

            [JsonProperty("start_minute")]
            public int StartMinute { get; set; }


            public override string ToString()
            {
                return Reflect.ToString(this);
            }

            public override bool Equals(object obj)
            {
                return Reflect.IsEqual(this, obj);
            }
        }
    }
}
