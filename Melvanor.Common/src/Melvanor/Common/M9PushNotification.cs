/*
 * Defines push-notification constants, a lookup from protocol status code strings to readable
 * text, and two data-contract types that carry one push request and a pair of timing settings for
 * serialization.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace Melvanor.Common
{
    public class M9PushNotification
    {
        /// <summary>
        /// Platform names are static fields rather than const, so, unlike the status codes below,
        /// they cannot be used as switch case labels.
        /// </summary>
        public static string PLATFORM_APPLE = "Apple";
        public static string PLATFORM_ANDROID = "Android";
        public static string PLATFORM_BLACKBERRY = "BlackBerry";

        public static string CONTENT_TYPE_JSON = "application/json";
        public static string CONTENT_TYPE_HTML = "text/html";

        /// <summary>
        /// Status codes are const strings so that Description can switch on them directly.
        /// </summary>
        public const string PROTOCOL_STATUS_OK = "200";
        public const string PROTOCOL_STATUS_PUSH_FAILED = "400";
        public const string PROTOCOL_STATUS_INVALID_CLIENT_CREDENTIALS = "401";
        public const string PROTOCOL_STATUS_UNKNOWN_REQUEST = "404";
        public const string PROTOCOL_STATUS_INVALID_PROTOCOL_REQUEST = "405";
        public const string PROTOCOL_STATUS_INTERNAL_SERVER_ERROR = "500";

        /// <summary>
        /// Matches the code by exact, case-sensitive string comparison; a null code matches no case
        /// and falls through to the fallback text.
        /// </summary>
        public static string Description(string code)
        {
            switch (code)
            {
                
                case PROTOCOL_STATUS_OK:
                    return "OK";
                case PROTOCOL_STATUS_PUSH_FAILED:
                    return "Push notification failed";
                case PROTOCOL_STATUS_INVALID_PROTOCOL_REQUEST:
                    return "Unknown HTTP request";
                case PROTOCOL_STATUS_INVALID_CLIENT_CREDENTIALS:
                    return "Problem with client certificate";
                case PROTOCOL_STATUS_UNKNOWN_REQUEST:
                    return "Received a Bad or Unknown request from client";
                case PROTOCOL_STATUS_INTERNAL_SERVER_ERROR:
                    return "Unable to retrieve requested resource";
            }
            // Unlisted codes keep their value in the text, for example "302" gives "Unknown error
            // (302)"; a null code formats as "Unknown error ()".
            return string.Format("Unknown error ({0})", code);
        }
    }

    /// <summary>
    /// Only members marked DataMember are serialized; pnBadge is an int, so an unset badge is
    /// serialized as 0.
    /// </summary>
    [DataContract]
    public class PushRequest
    {
        [DataMember]
        public string pnMelvanorCode;

        [DataMember]
        public int pnBadge;

        [DataMember]
        public string pnMessage;

        [DataMember]
        public string pnSound;

        [DataMember]
        public string pnPlatform;

        [DataMember]
        public string pnDeviceToken;
    }

    [DataContract]
    public class PPSConfigurationData
    {
        [DataMember]
        public int failoverRetryPeriod;

        [DataMember]
        public int burstAggregationPeriod;
    }
}
