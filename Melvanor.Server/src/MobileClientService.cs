using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.IO;
using System.Net.Security;
using Melvanor.Common.SQLite;
using Melvanor.Common;
using Melvanor.Server.SasamatBridge;

namespace Melvanor.Server
{
	[ServiceContract]
    public class MobileClientService
    {
        private static M911StatusAndDiagnostics M911LogInformation;
        private static M911StatusAndDiagnostics M911LogWarning; 
        private static M911StatusAndDiagnostics M911LogError;

		private static M9SQLiteInterface m_m9SQLiteInterface = null;	// Local db interface class
        private static M9StatusAndDiagnostics m_m9StatusAndDiagnostics = null;

        private static M9BridgeCommunications m_bridgeInterface = null;

		private static string m_M9HostName;
		private static Int32 m_M9Port;

        public static string PLATFORM_WEB911 = "MobileView";

		private M9MobileClientSocketService m_M9MobileCommunicator = null;
		private MobileDeviceAddressManagement m_mobileDeviceAddressManagement = null;

        public class staticDeviceData
        {
            public int tokenLength = 0;                                             // Length of (simulated) device token
            public int addressLength = 0;                                           // Length of (simulated) device IP address

            // Constructor
            public staticDeviceData(int tokenLength, int addressLength)
            {
                this.tokenLength = tokenLength;
                this.addressLength = addressLength;
            }
        }

        public void AddDeviceData(string address, MobileDeviceData mda)
        {
            m_mobileDeviceAddressManagement.AddDeviceData(address, mda);
        }

		public MobileClientService(M9SQLiteInterface m9SQLiteInterface, M9StatusAndDiagnostics m9StatusAndDiagnostics)
		{
			// Configure the local sqlite database
			m_m9SQLiteInterface = m9SQLiteInterface;

            m_m9StatusAndDiagnostics = m9StatusAndDiagnostics;

            M911LogInformation = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
            M911LogWarning = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogWarning);
            M911LogError = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogError);

            M911LogInformation(M911OutputTarget.Display | M911OutputTarget.File, M911EventCategory.CommunicationSetup, "Creating mobile device interface");

            m_bridgeInterface = new M9BridgeCommunications(m_m9StatusAndDiagnostics,true);

		}

        // Start the service to listen to (and be ready to receive) mobile clients 
        //      this is basically a server thread that starts the service once the server is running
		public bool StartMobileClientService()
		{
			m_M9HostName = Melvanor.Common.M9ServerConfiguration.WebServerIPAddress;
			m_M9Port = Melvanor.Common.M9ServerConfiguration.WebServerPort;

            m_M9MobileCommunicator = new M9MobileClientSocketService(m_M9Port, m_m9StatusAndDiagnostics);
            m_mobileDeviceAddressManagement = new MobileDeviceAddressManagement();

            M911LogInformation(M911OutputTarget.Display | M911OutputTarget.File, M911EventCategory.CommunicationSetup, 
                "Setting up web listener at {0} on port {1}", m_M9HostName, m_M9Port);

            if (m_M9MobileCommunicator.M9MCSetListener())
            {
                M911LogInformation(M911OutputTarget.Display | M911OutputTarget.File, M911EventCategory.CommunicationSetup, "Preparing to accept connections");

                if (m_M9MobileCommunicator.M9MCAcceptConnections())
                {

                    M911LogInformation(M911OutputTarget.Display | M911OutputTarget.File, M911EventCategory.CommunicationSetup, "Waiting for client connection requests...");
                    if (!m_M9MobileCommunicator.ClientRequestReceivedSet())
                    {
                        m_M9MobileCommunicator.ClientRequestReceived += MobileRequestHandler;
                    }

                    // Once we have set up the mobile web server communications, reset the
                    // flag that all registered clients should receive push notifications;
                    // this will allow (especially) Apple devices to register their notification
                    // sound.  New Android/Google devices will not register sound.
                    M9ClientCommunications.SyncPushNotificationsWithMobileClients();

                    return true;
                }
            }

            return false;
        
		}

        // Shut down all communications and close the listening port (do not stop the mobile web server)
		public void StopMobileClientService()
		{
            m_M9MobileCommunicator.M9MCCloseListener();
		}

        public ClientRequestStatus MobileRequestHandler(string requestName, string message, MobileDeviceData mda)
        {
            M911LogInformation(M911OutputTarget.File | M911OutputTarget.Display, M911EventCategory.CommunicationSetup,
                "Received '{0}' request from mobile client - {1}", requestName, message);

            requestName = requestName.ToLower(); // No need to worry about different casing
            if (requestName == "pingrequest")
            {
                return ClientRequestStatus.OK;
            }

            var requestParms = getRequestParameters(message);
            if (requestParms == null)
            {
                return ClientRequestStatus.BAD_REQUEST;
            }

            var address = getClientAddress(requestParms, mda);
            if (address == null)
            {
                return ClientRequestStatus.BAD_REQUEST;
            }

            // Check to see if we are receiving a request to register a device.  If so,
            // we will not worry about whether the client is already registered.  Ignore
            // all other requests until we determine if the client is registered.
            if (requestName == "registerwithserver")
            {
                if (handleRegisterWithServer(requestParms, address) != ClientRequestStatus.OK)
                {
                    return ClientRequestStatus.BAD_REQUEST;
                }
                // A registration binds the address to the connection it came on.
                AddDeviceData(address, mda);
                return ClientRequestStatus.OK;
            }

            // Any other request is taken only on the connection its address was registered on.
            if (MobileDeviceAddressManagement.GetDeviceSendSslStream(address) != mda.mdd_sendSslStream)
            {
                return ClientRequestStatus.BAD_REQUEST;
            }

            // Check to see if we are receiving a request to UNregister a device.
            if (requestName == "unregisterwithserver")
            {
                return handleUnRegisterWithServer(address) == ClientRequestStatus.OK ? ClientRequestStatus.OK : ClientRequestStatus.BAD_REQUEST;
            }

            // Check to see if the client is registering the notification sound to be
            // associated with their push notification token.
            if (requestName == "registernotificationsound")
            {
                return handleRegisterNotificationSound(requestParms, address) == ClientRequestStatus.OK ? ClientRequestStatus.OK : ClientRequestStatus.BAD_REQUEST;
            }

            // We are receiving some other request; first check to see if the requestor is actually
            // a registered client, and ignore the request if the client is not registered.
            if (!isRegisteredWithServer(address))
            {
                return ClientRequestStatus.BAD_REQUEST;
            }

            try
            {
                bool requestSucceeded = false;
                switch (requestName)
                {
                    case "requestpushinfo":
                        requestSucceeded = handleRequestPushInfo(address); // Response is carried in individual sqlite tables
                        break;

                    case "requestalarm":
                        requestSucceeded = handleRequestAlarm(requestParms, address);
                        break;

                    case "ackalarm":
                        requestSucceeded = handleAckAlarm(requestParms, address);
                        break;

                    case "healthrequest":
                        requestSucceeded = handleHealthRequest(requestParms, address);
                        return requestSucceeded ? ClientRequestStatus.OK : ClientRequestStatus.BRIDGE_ERROR;

                    case "reportrequest":
                        requestSucceeded = handleReportRequest(requestParms, address);
                        break;

                    case "reportitemrequest":
                        requestSucceeded = handleReportItemRequest(requestParms, address);
                        break;

                    default:
                        break;  // We must have had an unrecognized mobile client request; ignore it (but, not really possible)
                }
                return requestSucceeded ? ClientRequestStatus.OK : ClientRequestStatus.BAD_REQUEST;
            }
            catch (Exception ex)
            {
                M911LogError(M911OutputTarget.Display | M911OutputTarget.File, M911EventCategory.CommunicationSetup,
                    "Mobile Client Service: MobileRequestHandler: Exception processing client request ({0}) - {1}", requestName, ex.Message);
            }

            return ClientRequestStatus.BRIDGE_ERROR;
        }

        private string getClientAddress(Dictionary<string, string> requestParms, MobileDeviceData mda)
        {
            string address = null;
            if (requestParms.TryGetValue("address", out address))
            {
                if (address == null || address == "")
                {
                    return null;
                }

                return address;
            }
            return null;
        }

        // Check to see if the client which sent this request has registered with the mobile server
        private bool isRegisteredWithServer(string address)
        {
            deviceInfo deviceRegistrationInfo = M9ClientCommunications.GetDeviceInfo(address);
            if (deviceRegistrationInfo != null)
            {
                return true;
            }

            return false;
        }

        #region Transition to Bridge Handling
        // Grab real request parameters (everything following a '?').
        private Dictionary<string, string> getRequestParameters(string message)
        {
            Dictionary<string,string> requestParms = new Dictionary<string,string>();

            try
            {
                // Grab real request parameters (everything following a '?')
                string[] tokens = message.Split('?');

                // Each parameter is separated by and ampersand '&'
                string[] nameAndValue = tokens[1].Split('&');

                foreach (string s in nameAndValue)
                {
                    // Each parameter is of the form <name>'='<value>
                    string[] parms = s.Split('=');

                    // Add the parameters to our collection, unless these request parms get bigger and more complicated
                    requestParms.Add(parms[0], parms[1]);
                }
            }
            catch (Exception ex)
            {
                M911LogError(M911OutputTarget.Display | M911OutputTarget.File, M911EventCategory.CommunicationSetup,
                    "Mobile Client Service: getRequestParameters: Exception parsing request: {0}, Error: {1}", message, ex.Message);

                return null;
            }

            return requestParms;
        }

        private bool handleRequestPushInfo(string address)
        {
            return m_bridgeInterface.HandleRequestPushInfo(address);
        }

        private bool handleRequestAlarm(Dictionary<string, string> requestParms, string address)
        {
            eventType type;
            if (!getAlarmMessageData(requestParms, out type))
            {
                return false;
            }

            return M9BridgeCommunications.RequestAlarm(address, type);
        }

        private bool getAlarmMessageData(Dictionary<string, string> requestParms, out eventType type)
        {
            string typeString;

            type = eventType.ALL;

            if (requestParms.TryGetValue("type", out typeString))
            {
                type = (eventType) Convert.ToInt32(typeString);
                return true;
            }

            return false;
        }

        private bool handleAckAlarm(Dictionary<string, string> requestParms, string address)
        {
            string ackCode;
            string id;

            if (!getAckAlarmMessageData(requestParms, out ackCode, out id))
            {
                return false;
            }

            return m_bridgeInterface.RequestAck(address, id, ackCode);
        }

        private bool getAckAlarmMessageData(Dictionary<string, string> requestParms, out string ackCode, out string id)
        {
            ackCode = "";
            id = "";
            if (requestParms.TryGetValue("ackCode", out ackCode) && requestParms.TryGetValue("id", out id))
            {
                return true;
            }

            return false;
        }

        private bool handleHealthRequest(Dictionary<string, string> requestParms, string address)
        {
            return m_bridgeInterface.RequestHealth(address);
        }

        // For now (v1.1.2) both Android and Apple will send report requests in the following format:
        // <some base address>/?requestname="DeviceRegistration"&address="<NNN.NNN.NNN.NNN>"&reportNumber=<Integer>
        private bool handleReportRequest(Dictionary<string, string> requestParms, string address)
        {
            int reportNumber;

            if (!getReportRequestData(requestParms, out reportNumber))
            {
                return false;
            }

            return m_bridgeInterface.RequestReport(address, reportNumber);
        }

        private bool getReportRequestData(Dictionary<string, string> requestParms, out int reportNumber)
        {
            string sReportNumber = "";
            if (requestParms.TryGetValue("reportNumber", out sReportNumber))
            {
                reportNumber = Convert.ToInt32(sReportNumber);
                return true;
            }

            reportNumber = -1;
            return false;
        }

        // For now (v1.1.2) both Android and Apple will send report requests in the following format:
        // <some base address>/?requestname="DeviceRegistration"&address="<NNN.NNN.NNN.NNN>"&reportNumber=<Integer>&itemNumber=<Integer>
        private bool handleReportItemRequest(Dictionary<string, string> requestParms, string address)
        {
            int reportNumber;
            int itemNumber;

            if (!getReportItemRequestData(requestParms, out reportNumber, out itemNumber))
            {
                return false;
            }

            return m_bridgeInterface.RequestReportItem(address, reportNumber, itemNumber);                
        }

        private bool getReportItemRequestData(Dictionary<string, string> requestParms, out int reportNumber, out int itemNumber)
        {
            string sReportNumber = "";
            string sItemNumber = "";
            if (requestParms.TryGetValue("reportNumber", out sReportNumber))
            {
                reportNumber = Convert.ToInt32(sReportNumber);
                if (requestParms.TryGetValue("itemNumber", out sItemNumber))
                {
                    itemNumber = Convert.ToInt32(sItemNumber);
                    return true;
                }
            }

            reportNumber = -1;
            itemNumber = -1;
            return false;
        }
        #endregion
       
        // For now (v1.0.1) we will receive invocations of this method *only* from Apple devices; we will associate the notification
        // sound sent to us with one of the client device GUIDs which are currently registered; if no registered GUIDs are found
        // associated with the client's IP address then we will ignore the request.
        private ClientRequestStatus handleRegisterNotificationSound(Dictionary<string, string> requestParms, string address)
        {
            string deviceType;
            string sNotificationSound;
            if (requestParms.TryGetValue("notificationSound", out sNotificationSound))
            {
                // A value of "(null)" is sent by previous version of mobile clients; in that case, we will allocate a current default sound of "default"
                sNotificationSound = (sNotificationSound == "(null)") || (sNotificationSound == "") ? "default" : sNotificationSound;

                // Retrieve the config info for this device, we need to know the device type and associated guid:
                deviceInfo deviceRegistrationInfo = M9ClientCommunications.GetDeviceInfo(address);

                // We found a registration match for the requesting client, so add/update the notification sound
                if ((deviceRegistrationInfo != null) && (requestParms.TryGetValue("deviceType", out deviceType)) && (deviceType == "Apple") && (deviceRegistrationInfo.deviceType == deviceType))
                {
                    if (M9ClientCommunications.AddDeviceNotificationSound(address, sNotificationSound))
                    {
                        return ClientRequestStatus.OK;
                    }
                    return ClientRequestStatus.SERVICE_UNAVAILABLE;
                }
            }
            return ClientRequestStatus.BAD_REQUEST;
        }

        // The following mobile client registration requests are for handling GUID and address of Android and Apple devices
        // Required parameters (per Apple and Android formats): deviceToken, deviceType
        // Invocation format: https://<Server IP>:<Port>/?requestname="RegisterWithServer"&address="<NNN.NNN.NNN.NNN>"& ...
        //                    "deviceToken="<GUID token>"&deviceType="<Android || Apple>"
        // Sample good query: https://192.168.1.22:8004/?requestname="RegisterWithServer"&address="192.168.1.22"&deviceToken="aa753693-33fc-49b5-933a-097651bec7ed"&deviceType="Apple"
        // Parameter order is not imoportant.  However, all parameters seen on subsequent requests MUST be in the order specified by the registration request / query.
        // The address comes from a list of parameters received the first time that the client makes a mobile server request.
        private ClientRequestStatus handleRegisterWithServer(Dictionary<string, string> requestParms, string address)
        {
            if (getRegisterMessageData(requestParms, out string deviceToken, out string deviceType))
            {
                return M9ClientCommunications.AddDeviceInfo(address, deviceToken, deviceType) ? ClientRequestStatus.OK : ClientRequestStatus.SERVICE_UNAVAILABLE;
            }
            return ClientRequestStatus.BAD_REQUEST;
        }

        private bool getRegisterMessageData(Dictionary<string, string> requestParms, out string deviceToken, out string deviceType)
        {
            deviceToken = null;
            deviceType = null;

            // Device token and device type are needed to process a valid (Apple or Android) registration request
            if (requestParms.TryGetValue("deviceType", out deviceType) && (deviceType != "") && (deviceType.Length < 256) &&
                requestParms.TryGetValue("deviceToken", out deviceToken) && (deviceToken != "") && (deviceToken.Length < 256))
            {
                return true;
            }
            return false;
        }

        // UnRegister a device from the mobile server:
        // An unregister request will remove the device from the sqlite database device server side
        // An unregister request will remove the device from the socketclient dictionary server side
        private ClientRequestStatus handleUnRegisterWithServer(string address)
        {
            MobileDeviceAddressManagement.RemoveDeviceData(MobileDeviceAddressManagement.GetDeviceSendSslStream(address));

            // Remove device registration from sqlite table
             if (m_m9SQLiteInterface.RemoveDeviceInfo(address) && m_m9SQLiteInterface.RemoveEventData(address))
            {
                M911LogInformation(M911OutputTarget.File | M911OutputTarget.Display, M911EventCategory.CommunicationSetup,
                    "UnRegisterWithServer response (success) to client: address {0}", address);
                return ClientRequestStatus.OK;
            }

            return ClientRequestStatus.SERVICE_UNAVAILABLE;
        }
        
	}
}
