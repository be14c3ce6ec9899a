/*
 * Declares the WCF service contract whose operations carry event, error, health and report
 * messages, each aimed at one device by its address string and tagged with a system name. It also
 * declares the status codes, the request-handler delegate signature and the enums these operations
 * use.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization;
using Melvanor.Common;

namespace Melvanor.Server
{
    /// <summary>
    /// The values match the HTTP status codes of the same names.
    /// </summary>
    public enum ClientRequestStatus
    {
        OK = 200,
        BAD_REQUEST = 400,
        BRIDGE_ERROR = 500,
        SERVICE_UNAVAILABLE = 503
    };

    public delegate ClientRequestStatus HandleMobileRequestDelegate( string requestName, string message, MobileDeviceData mda );

    [DataContract] public enum healthResponseType { [EnumMember]Error, [EnumMember]OK, [EnumMember]Standby };
    [DataContract] public enum errorType { [EnumMember]Error, [EnumMember]Informational, [EnumMember]Standby };

    /// <summary>
    /// Registers errorType with the contract's serializer as a known type.
    /// </summary>
    [ServiceKnownType( typeof( errorType ) )]
    [ServiceContract( Namespace = "http://Melvanor.ServiceModel.Server" )]
    public interface ISasamatServer3
    {
        [OperationContract] void SendEventMessage( string address, string id, bool active, bool acked, string body, string system );
        [OperationContract] void SendErrorResponse( string address, errorType type, string description, string system );
        [OperationContract] void SendErrorResponseWithId( string address, string id, errorType type, string description, string system );
        [OperationContract] void SendHealthResponse( string address, healthResponseType type, string status, string system );
        [OperationContract] void SendReportResponse( string address, int reportNumber, int itemNumber, int itemCount, string body, string system );

        /// <summary>
        /// Unlike every other operation here, this one takes no device address, only the system
        /// name.
        /// </summary>
        [OperationContract] void SendRefreshRequest( string system );
    }
}
