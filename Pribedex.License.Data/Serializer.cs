/*
 * A thin Json.NET wrapper: reads JSON into a reference type and writes any value out as indented
 * JSON.
 */
using Newtonsoft.Json;

namespace Pribedex.License.Data
{
    public static class Serializer
    {
        public static T Deserialize<T>(string message) where T : class
        {
            return JsonConvert.DeserializeObject<T>(message);
        }

        public static string Serialize<T>(T deserialized)
        {
            return JsonConvert.SerializeObject(deserialized, Formatting.Indented);
        }
    }
}
