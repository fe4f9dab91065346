/*
 * Reply to a LicenseSeatRequest: the service's current license settings and update log, or an
 * error text. The property names match the JSON keys.
 */
using Newtonsoft.Json;

namespace Pribedex.License.Data
{
    public class LicenseSeatResponse
    {
        [JsonProperty(PropertyName = "error")]
        public string Error { set; get; }

        [JsonProperty(PropertyName = "license_settings")]
        public LicenseSettings LicenseSettings { set; get; }

        [JsonProperty(PropertyName = "license_update_log")]
        public LicenseUpdateLog LicenseUpdateLog { set; get; }
    }
}
