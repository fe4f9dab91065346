/*
 * JSON shapes for a subscription exchange. The JsonProperty names fix the snake_case wire keys,
 * such as client_socket and license_seat_name.
 */
using Newtonsoft.Json;

namespace Pribedex.License.Data
{
    #region SubscriptionRequest

    public class SubscriptionRequest
    {
        [JsonProperty(PropertyName = "client_socket")]
        public string ClientSocket { get; set; }

        [JsonProperty(PropertyName = "license_seat_name")]
        public string LicenseSeatName { get; set; }
    }

    #endregion

    #region SubscriptionMessage

    public class SubscriptionMessage
    {
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }

    #endregion
}
