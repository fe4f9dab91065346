/*
 * Records the outcome of license updates (local flag, last error, and last, expiry and scheduled
 * dates) and stores it as JSON or XML, picking the format from the file name. The public load and
 * save methods branch on whether the path ends in "xml". JSON goes through the Json helper and the
 * JsonProperty names; XML goes through one Serialize routine shared by load and save, with dates
 * written as tick counts. Failures inside the load and save bodies are caught and reported through
 * an out error string, and failed loads return null.
 */
using System;
using System.Xml;
using Newtonsoft.Json;
using Pribedex.Core;

namespace Pribedex.License.Data
{
    /// <summary>
    ///     Contains information about last update of the license
    /// </summary>
    public class LicenseUpdateLog
    {
        // Internal fields
        private bool isLocal;
        private string lastError;
        /// <summary>
        /// A null date means not set; in XML it is written as an empty string, and empty text reads
        /// back as null.
        /// </summary>
        private DateTime? lastUpdatedDate;
        private DateTime? licenseExpirationDate;
        private DateTime? scheduledUpdateDate;

        /// <summary>
        ///     True if license is local (computer-based)
        /// </summary>
        [JsonProperty(PropertyName = "is_local")]
        public bool IsLocal
        {
            get => isLocal;
            set => isLocal = value;
        }

        /// <summary>
        ///     A string of last encountered errors or an empty string if no errors have appeared since last update
        /// </summary>
        [JsonProperty(PropertyName = "last_error")]
        public string LastError
        {
            get => lastError;
            set => lastError = value;
        }

        /// <summary>
        ///     Last updated date and time
        /// </summary>
        [JsonProperty(PropertyName = "last_updated_date")]
        public DateTime? LastUpdatedDate
        {
            get => lastUpdatedDate;
            set => lastUpdatedDate = value;
        }

        /// <summary>
        ///     The expiration date and time
        /// </summary>
        [JsonProperty(PropertyName = "license_expiration_date")]
        public DateTime? LicenseExpirationDate
        {
            get => licenseExpirationDate;

            set => licenseExpirationDate = value;
        }

        /// <summary>
        ///     The scheduled date and time of updates
        /// </summary>
        [JsonProperty(PropertyName = "scheduled_download_date")]
        public DateTime? ScheduledUpdateDate
        {
            get => scheduledUpdateDate ;
            set => scheduledUpdateDate = value;
        }

        public static LicenseUpdateLog LoadFromXmlOrJson(string fileName, out string error)
        {
            // The suffix test is case-sensitive and has no dot, so "log.XML" is read as JSON and
            // "logxml" as XML.
            return fileName.EndsWith("xml") ? LoadFromXml(fileName, out error) : LoadFromJson(fileName, out error);
        }

        /// <summary>
        /// A JSON parse error gives the parser message; any other failure, including a missing
        /// file, gives a generic message with no detail.
        /// </summary>
        private static LicenseUpdateLog LoadFromJson(string fileName, out string error)
        {
            try
            {
                // A file holding just the JSON literal null returns null with error also null, so
                // callers must check the result as well as error.
                var settings = Json.Read<LicenseUpdateLog>(fileName);
                error = null;
                return settings;
            }
            catch (JsonException e)
            {
                error = $"opening config file {fileName} failed: {e.Message}";
                return null;
            }
            catch
            {
                error = $"opening config file {fileName} failed";
                return null;
            }
        }

        private static LicenseUpdateLog LoadFromXml(string fileName, out string error)
        {
            try
            {
                // Checked up front so a missing file gets the same plain message as a failed JSON
                // open, instead of exception text.
                if (!System.IO.File.Exists(fileName))
                {
                    error = $"opening config file {fileName} failed";
                    return null;
                }

                // Reads the "settings" element, the same root child SaveToXml writes.
                var node = Core.Xml.Open(Core.Xml.FromFile(fileName), "settings");

                var licenseInformation = new LicenseUpdateLog();

                licenseInformation.Serialize(node, false);

                error = null;

                return licenseInformation;
            }
            catch (Exception e)
            {
                error = $"error while loading \"{fileName}\": {e.Message}";
                return null;
            }
        }

        /// <summary>
        /// Uses the same suffix rule as LoadFromXmlOrJson, so a log saved to a path is read back in
        /// the format it was written in.
        /// </summary>
        public void SaveToXmlOrJson(string fileName, out string error)
        {
            if (fileName.EndsWith("xml"))
                SaveToXml(fileName, out error);
            else
                SaveToJson(fileName, out error);
        }

        /// <summary>
        /// Json.Write overwrites the file, with dates in the serializer's default text form rather
        /// than ticks; on failure error names only the file and drops the exception.
        /// </summary>
        private void SaveToJson(string fileName, out string error)
        {
            try
            {
                Json.Write(fileName, this, Newtonsoft.Json.Formatting.Indented);
                error = null;
            }
            catch
            {
                error = $"failed to save configuration to {fileName}";
            }
        }

        /// <summary>
        /// On failure error carries the exception message; the document is built in memory first,
        /// so an exception during Serialize means Save is never reached.
        /// </summary>
        private void SaveToXml(string fileName, out string error)
        {
            try
            {
                var eb = new ElementBuilder().AddChild("settings");
                Serialize(eb.Node, true);
                eb.Document.Save(fileName);
                error = null;
            }
            catch (Exception e)
            {
                error = $"error while saving \"{fileName}\": {e.Message}";
            }
        }

        /// <summary>
        /// XML element names differ from the property names: ScheduledUpdateDate is "downloads",
        /// LicenseExpirationDate is "ends" and LastUpdatedDate is "lastUpdate"; they must stay as
        /// they are for existing files to load.
        /// </summary>
        private void Serialize(XmlNode node, bool saving)
        {
            Core.Xml.HandleSubNode(
                node, ref isLocal, "isLocal", saving,
                bool.Parse,
                b => b.ToString()
            );
            Core.Xml.HandleSubNode(
                node, ref scheduledUpdateDate, "downloads", saving,
                XmlToDateTime,
                XmlDateTimeToString
            );
            Core.Xml.HandleSubNode(
                node, ref licenseExpirationDate, "ends", saving,
                XmlToDateTime,
                XmlDateTimeToString
            );
            Core.Xml.HandleSubNode(
                node, ref lastUpdatedDate, "lastUpdate", saving,
                XmlToDateTime,
                XmlDateTimeToString
            );
            Core.Xml.HandleSubNode<string>(
                node, ref lastError, "lastError", saving,
                s => s,
                s => s
            );
        }

        /// <summary>
        /// Writes the exact tick count, so DateTime.MinValue plus one day becomes "864000000000".
        /// DateTimeKind is not kept, so a value read back has Kind Unspecified.
        /// </summary>
        private static string XmlDateTimeToString(DateTime? d)
        {
            return d == null ? string.Empty : d.Value.Ticks.ToString();
        }

        private static DateTime? XmlToDateTime(string text)
        {
            // Null or empty text gives null; any other text must be a tick count as written above,
            // since long.Parse throws on anything else.
            return string.IsNullOrEmpty(text) ? (DateTime?) null : new DateTime(long.Parse(text));
        }
    }
}
