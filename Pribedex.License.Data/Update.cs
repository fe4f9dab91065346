/*
 * Defines the JSON envelope for requests and responses between the licence service and its
 * clients. A Request can carry any mix of optional sub-requests plus two flags. A Response mirrors
 * it with one optional member per kind of reply and a top-level error string. Members left unset
 * serialize as null, or false for the flags, under the snake_case keys the JsonProperty attributes
 * fix.
 */
using Newtonsoft.Json;

namespace Pribedex.License.Data
{
    #region Request

    /// <summary>
    /// Several sub-requests and both flags may be present in one message. Which of them the
    /// receiver handles, and in what order, is decided by the code that processes it.
    /// </summary>
    public class Request
    {
        public Request()
        {
            // Both flags default to false, so a request only triggers an update or a reread when
            // the caller sets them.
            UpdateLicenseNow = false;
            RereadLicenseNow = false;
        }

        [JsonProperty(PropertyName = "certification_request")]
        public CertificationRequest CertificationRequest { get; set; }

        [JsonProperty(PropertyName = "update_settings_request")]
        public UpdateSettingsRequest UpdateSettingsRequest { get; set; }

        [JsonProperty(PropertyName = "license_seat_request")]
        public LicenseSeatRequest LicenseSeatRequest { get; set; }

        [JsonProperty(PropertyName = "update_license")]
        public bool UpdateLicenseNow { get; set; }

        [JsonProperty(PropertyName = "reread_license")]
        public bool RereadLicenseNow { get; set; }
    }

    #endregion

    #region Response

    /// <summary>
    /// Each member is null unless the matching request was answered. ErrorResponse is the
    /// envelope-level error string, separate from the per-operation Error fields below.
    /// </summary>
    public class Response
    {
        [JsonProperty(PropertyName = "certification_response")]
        public CertificationResponse CertificationResponse { get; set; }

        [JsonProperty(PropertyName = "update_settings_response")]
        public UpdateSettingsResponse UpdateSettingsResponse { get; set; }

        [JsonProperty(PropertyName = "error")]
        public string ErrorResponse { get; set; }

        [JsonProperty(PropertyName = "license_seat_response")]
        public LicenseSeatResponse LicenseSeatResponse { get; set; }

        [JsonProperty(PropertyName = "update_license_response")]
        public UpdateLicenseResponse UpdateLicenseResponse { get; set; }

        [JsonProperty(PropertyName = "reread_license_response")]
        public RereadLicenseResponse RereadLicenseResponse { get; set; }
    }

    #endregion

    #region Connection Service Requests

    #region update settings request

    /// <summary>
    /// Carries a complete LicenseSettings object under the "license_settings" key.
    /// </summary>
    public class UpdateSettingsRequest
    {
        [JsonProperty(PropertyName = "license_settings")]
        public LicenseSettings NewSettings { get; set; }
    }

    #endregion

    #endregion

    #region Update With Connection Service Responses

    #region update license

    /// <summary>
    /// Reports the outcome of an "update_license" request: Result, an Error text, and the update
    /// log.
    /// </summary>
    public class UpdateLicenseResponse
    {
        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }

        [JsonProperty(PropertyName = "license_update_log")]
        public LicenseUpdateLog LicenseUpdateLog { get; set; }

        [JsonProperty(PropertyName = "result")]
        public ResultStatus Result { get; set; }

        /// <summary>
        /// The members start at 1. A response whose JSON omits "result" therefore reads as 0, which
        /// matches neither Error nor Success.
        /// </summary>
        public enum ResultStatus
        {
            Error = 1,
            Success = 2
        }
    }

    #endregion

    #region update settings

    /// <summary>
    /// Outcome of applying an UpdateSettingsRequest. Its nested ResultStatus is a separate type
    /// from the one in UpdateLicenseResponse, though it has the same values.
    /// </summary>
    public class UpdateSettingsResponse
    {
        #region FIELDS

        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }

        [JsonProperty(PropertyName = "result")]
        public ResultStatus Result { get; set; }

        #endregion

        #region METHODS

        public enum ResultStatus
        {
            Error = 1,
            Success = 2
        }

        #endregion
    }

    #endregion

    #region reread license

    /// <summary>
    /// Outcome of a "reread_license" request, shaped like UpdateSettingsResponse. Its ResultStatus
    /// enum is its own type.
    /// </summary>
    public class RereadLicenseResponse
    {
        #region FIELDS

        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }

        [JsonProperty(PropertyName = "result")]
        public ResultStatus Result { get; set; }

        #endregion

        #region METHODS

        public enum ResultStatus
        {
            Error = 1,
            Success = 2
        }

        #endregion
    }

    #endregion

    #endregion
}
