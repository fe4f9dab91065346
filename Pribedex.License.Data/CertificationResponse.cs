/*
 * Reply to a certification request, read from the service's JSON answer; SendRequest returns it
 * when the reply's CertificationResponse member is set.
 */
using Newtonsoft.Json;

namespace Pribedex.License.Data
{
    public class CertificationResponse
    {
        public enum ResultStatus
        {
            /// <summary>
            /// Numbering starts at 1, so a reply without a "result" key leaves the default 0, which
            /// matches neither member.
            /// </summary>
            Error = 1,
            Success = 2
        }

        [JsonProperty(PropertyName = "error")]
        public string Error { set; get; }

        [JsonProperty(PropertyName = "result")]
        public ResultStatus Result { set; get; }
    }
}
