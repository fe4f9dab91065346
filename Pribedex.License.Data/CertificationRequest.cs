/*
 * Carries the license key and settings that Client.CertifyComputer wraps in a Request and sends to
 * the service as JSON over a named pipe.
 */
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace Pribedex.License.Data
{
    public class CertificationRequest
    {
        [JsonProperty(PropertyName = "license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty(PropertyName = "license_settings")]
        public LicenseSettings LicenseSettings { get; set; }
    }
}
