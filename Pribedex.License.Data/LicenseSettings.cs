/*
 * Holds the license configuration shared by the application and the service. It travels as JSON
 * under the JsonProperty names and is stored as XML through Serialize, which loads or saves the
 * same fields depending on a flag. A new instance starts from the constructor defaults; LoadXml
 * overwrites them from a "settings" element and SaveXml writes them back. CreateCopy copies
 * through GetValuesFrom, so a new field needs an entry in the constructor, GetValuesFrom and
 * Serialize, plus a JsonProperty, to survive every path.
 */
using System;
using System.Xml;
using Newtonsoft.Json;
using Pribedex.Core;

namespace Pribedex.License.Data
{
    public class LicenseSettings
    {
        /// <summary>
        /// Plain backing fields rather than auto-properties, because Serialize passes them by ref
        /// to the Core.Xml helpers and C# cannot pass a property by ref.
        /// </summary>
        private string macAddress;
        private string macName;
        private bool autoUpdateLicense;
        private string licenseName;
        private string serverUrl;
        private string optServerPort;
        private string optHost;
        private string optVendorPort;
        private string optVendorOpts;
        private string optVendorDaemon;
        private bool runUsageTracker;
        private bool uploadToPribedex;
        
        /// <summary>
        /// Name and MAC default to empty strings, which ReadMac leaves untouched, while the Opt*
        /// values default to null; the auto update, usage tracker and upload flags start as true.
        /// </summary>
        public LicenseSettings()
        {
            AutoUpdateLicense = true;
            ServerUrl = "https://licenses.vendor.example/";
            LicenseName = string.Empty;
            macAddress = string.Empty;
            macName = string.Empty;
            OptServerPort = null;
            OptHost = null;
            OptVendorPort = null;
            OptVendorOpts = null;
            OptVendorDaemon = null;
            runUsageTracker = true;
            uploadToPribedex = true;
        }

        [JsonProperty(PropertyName = "auto_update_license")]
        public bool AutoUpdateLicense
        {
            get => autoUpdateLicense;
            set => autoUpdateLicense = value;
        }

        [JsonProperty(PropertyName = "license_name")]
        public string LicenseName
        {
            set => licenseName = value;
            get => licenseName;
        }


        /// <summary>
        /// The mac used in our license, xx-xx-xx-xx-xx-xx
        /// </summary>
        [JsonProperty(PropertyName = "mac_address")]
        public string MacAddress
        {
            get => macAddress;
            set => macAddress = value;
        }

        /// <summary>
        /// The name given to the mac when licensing
        /// </summary>
        [JsonProperty(PropertyName = "mac_name")]
        public string MacName
        {
            get => macName;
            set => macName = value;
        }

        /// <summary>
        ///     base url to the distribution
        /// </summary>
        [JsonProperty(PropertyName = "server_url")]
        public string ServerUrl
        {
            get => serverUrl;
            set => serverUrl = value;
        }

        [JsonProperty(PropertyName = "opt_server_port")]
        public string OptServerPort
        {
            get => optServerPort;
            set => optServerPort = value;
        }

        [JsonProperty(PropertyName = "opt_host")]
        public string OptHost
        {
            get => optHost;
            set => optHost = value;
        }

        [JsonProperty(PropertyName = "opt_vendor_port")]
        public string OptVendorPort
        {
            get => optVendorPort;
            set => optVendorPort = value;
        }

        [JsonProperty(PropertyName = "opt_vendor_opts")]
        public string OptVendorOpts
        {
            get => optVendorOpts;
            set => optVendorOpts = value;
        }
        [JsonProperty(PropertyName = "opt_vender_daemon")]
        public string OptVendorDaemon
        {
            get => optVendorDaemon;
            set => optVendorDaemon = value;
        }

        [JsonProperty(PropertyName = "run_usage_tracker")]
        public bool RunUsageTracker
        {
            get => runUsageTracker;
            set => runUsageTracker = value;
        }
        
        [JsonProperty(PropertyName = "upload_to_pribedex")]
        public bool UploadToPribedex
        {
            get => uploadToPribedex;
            set => uploadToPribedex = value;
        }

        /// <summary>
        /// Every member is a string or a bool, so copying the property values yields an independent
        /// instance with no shared mutable state.
        /// </summary>
        public LicenseSettings CreateCopy()
        {
            return new LicenseSettings().GetValuesFrom(this);
        }

        
        /// <summary>
        /// Returns null and sets error when the file is missing or any step throws; on success
        /// error is null. The error includes the full exception text, not only its message.
        /// </summary>
        public static LicenseSettings LoadXml(string path, out string error)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    error = $"\"{path}\" doesn't exist";
                    return null;
                }

                var settings = new LicenseSettings();

                // Selects the "settings" element, the same root child that SaveXml creates, so
                // files written by SaveXml load here.
                var node = Core.Xml.Open(Core.Xml.FromFile(path), "settings");

                settings.Serialize(node, false);

                error = null;
                return settings;
            }
            catch (Exception e)
            {
                error = $"error loading \"{path}\": \"{e}\"";
                return null;
            }
        }


        /// <summary>
        /// Failures are reported only through error, which holds the exception message, and error
        /// is null on success; nothing is thrown to the caller.
        /// </summary>
        public void SaveXml(string path, out string error)
        {
            try
            {
                // Builds a new document with a "settings" child and fills it through Serialize
                // with saving set to true.
                var eb = new ElementBuilder().AddChild("settings");
                Serialize(eb.Node, true);
                eb.Document.Save(path);
                error = null;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }


        /// <summary>
        /// Returns this so CreateCopy can chain it onto a fresh instance. Each property is copied
        /// one by one, so a property missing here would silently keep its default in copies.
        /// </summary>
        private LicenseSettings GetValuesFrom(LicenseSettings other)
        {
            ServerUrl = other.ServerUrl;
            AutoUpdateLicense = other.AutoUpdateLicense;
            LicenseName = other.LicenseName;
            MacAddress = other.MacAddress;
            MacName = other.MacName;
            OptServerPort = other.OptServerPort;
            OptHost = other.OptHost;
            OptVendorPort = other.OptVendorPort;
            OptVendorOpts = other.OptVendorOpts;
            OptVendorDaemon = other.OptVendorDaemon;
            RunUsageTracker = other.RunUsageTracker;
            UploadToPribedex = other.UploadToPribedex;
            return this;
        }

        /// <summary>
        /// Every call passes the field by ref, the XML element name, the direction flag, a parse
        /// function and a format function, so loading and saving share one list of element names
        /// and cannot drift apart.
        /// </summary>
        private void Serialize(XmlNode node, bool saving)
        {
            Core.Xml.HandleSubNode(
                node, ref autoUpdateLicense,
                "AutoUpdateLicense", saving,
                bool.Parse,
                b => b.ToString()
            );
            // ServerUrl is stored under the element "LicenseUrl", unlike its JSON key
            // "server_url"; renaming the element would stop existing files from loading this
            // value.
            Core.Xml.HandleSubNode<string>(
                node, ref serverUrl, "LicenseUrl", saving,
                s => s,
                s => s
            );
            Core.Xml.HandleSubNode<string>(
                node, ref licenseName, "LicenseName", saving,
                s => s,
                s => s
            );
            // The MAC is the only field whose parse step transforms the text, through ReadMac;
            // saving writes the stored string unchanged.
            Core.Xml.HandleSubNode<string>(
                node, ref macAddress, "mac", saving,
                ReadMac,
                s => s
            );
            Core.Xml.HandleSubNode<string>(
                node, ref macName, "macname", saving,
                s => s,
                s => s
            );
            
            // The Opt* fields go through HandleOptionalSubNode rather than HandleSubNode, and
            // their defaults are null rather than empty.
            Core.Xml.HandleOptionalSubNode<string>(
                node, ref optServerPort, "opt_server_port", saving,
                s => s,
                s => s
            );
            
            Core.Xml.HandleOptionalSubNode<string>(
                node, ref optHost, "opt_host", saving,
                s => s,
                s => s
            );
            
            Core.Xml.HandleOptionalSubNode<string>(
                node, ref optVendorPort, "opt_vendor_port", saving,
                s => s,
                s => s
            );
            
            Core.Xml.HandleOptionalSubNode<string>(
                node, ref optVendorOpts, "opt_vendor_opts", saving,
                s => s,
                s => s
            );
            
            Core.Xml.HandleOptionalSubNode<string>(
                node, ref optVendorDaemon, "opt_vendor_daemon", saving,
                s => s,
                s => s
            );
            
            Core.Xml.HandleSubNode(
                node, ref runUsageTracker, "runUsageTracker", saving,
                bool.Parse,
                b => b.ToString()
            );
            
            Core.Xml.HandleSubNode(
                node, ref uploadToPribedex, "uploadToPribedex", saving,
                bool.Parse,
                b => b.ToString()
            );
        }

        private static string ReadMac(string s)
        {
            // No MAC chosen yet (the default) stays empty; RegisterLocalLicenseSettings fills it in.
            if (string.IsNullOrEmpty(s))
                return s;

            // A non-empty value goes through MacAddress and is reformatted by
            // GetFlexeraCompatibleMac before it is stored in the field.
            var mac = new MacAddress { Mac = s };

            return mac.GetFlexeraCompatibleMac();
        }
    }
}
