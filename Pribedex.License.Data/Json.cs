/*
 * Reads and writes a whole object as a JSON file with Newtonsoft.Json, opening the file on each
 * call and disposing the streams when done.
 */
using System.IO;
using Newtonsoft.Json;

namespace Pribedex.License.Data
{
    /// <summary>
    ///     General JSON IO
    /// </summary>
    public static class Json
    {
        public static T Read<T>(string path)
        {
            // CreateDefault applies any global JsonConvert.DefaultSettings, while Write builds a
            // plain serializer that uses only the formatting passed in.
            var serializer = JsonSerializer.CreateDefault();

            using (var sr = new StreamReader(path))
            using (var reader = new JsonTextReader(sr))
            {
                return serializer.Deserialize<T>(reader);
            }
        }

        public static void Write(string path, object obj, Formatting formatting)
        {
            var serializer = new JsonSerializer {Formatting = formatting};
            // StreamWriter creates the file or overwrites an existing one.
            using (var sw = new StreamWriter(path))
            using (var writer = new JsonTextWriter(sw))
                serializer.Serialize(writer, obj);
        }
    }
}
