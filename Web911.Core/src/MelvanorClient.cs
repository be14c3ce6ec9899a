/*
 * Connects web clients to the server link. It opens a secure channel through M911ServerInterface
 * and receives server requests through an M911ReceiveInterface. Parsed alarms, reports and status
 * are passed to a callback, and outgoing requests are built as query strings and written through
 * M911SendInterface. The usual order is: OpenSecureClientAsync sets up the channel; the
 * registration result arrives as a request to ServerRequestProcess; StartSecureClientAsync
 * installs the events callback; EndSecureClientAsync unregisters. m_channelOpenCallback and
 * repository are static and so shared by every instance.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Net.Security;

using ValleVex;
using Web911.Core.Data;
using Web911.Core.Database;
using Web911.Core.Models;
using Web911.Core.Events;
using Web911.Core.M9Comms;

namespace Web911.Core
{
   public class MelvanorClient : IDisposable
    {
        private M911ReceiveInterface m_receiveInterface;

        private M911ServerInterface serverInterface = Singleton<M911ServerInterface>.Instance;

        private string m_clientID;

        private bool connectedToMelvanorServer;

        /// <summary>
        /// These strings are passed as the third argument of the events callback so the receiver
        /// can tell what the payload object is.
        /// </summary>
        public const string ALARM_RESPONSE = "alarm";
        public const string REPORT_RESPONSE = "report";
        public const string ERROR_RESPONSE = "error";
        public const string ERROR_RESPONSE_FATAL = "error_fatal";
        public const string CANCELLATION_RESPONSE = "cancellation";
        public const string TERMINATION_RESPONSE = "termination";
        public const string TIMEOUT_RESPONSE = "timeout";
        public const string REFRESH_REQUEST = "refresh_request";
        private static Repository repository = Singleton<Repository>.Instance;
        /// <summary>
        /// Static, so each OpenSecureClientAsync call replaces it for all instances. The static
        /// ServerChannelOpenError reaches whichever callback was registered last.
        /// </summary>
        private static ChannelOpenStatusCallback m_channelOpenCallback = null;
        //
        // Constructor
        //
        public MelvanorClient( string clientID )
        {
            // m_clientID is used only for unregistering and logging. The public request methods
            // take their own clientID to find the stream.
            m_clientID = clientID;
            connectedToMelvanorServer = false;
        }

        //
        // Destructor
        //
        ~MelvanorClient()
        {
            // The finalizer only logs; Dispose does nothing, so no resources are released by this
            // class.
            Logging.LogDebugMessage("MelvanorClient destructor called.");
        }

        //
        // Dispose
        //
        public void Dispose()
        {
        }

        /// <summary>
        /// Null until StartSecureClientAsync and cleared again by OpenSecureClientAsync. Every
        /// dispatch checks for null, so events that arrive before a callback is set are dropped
        /// after the repository is updated.
        /// </summary>
        private NewEventsReceivedCallback m_eventsCallback;

        //
        // Public functions
        //
        public void AcknowledgeAlarm(string id, string ackCode, string clientID)
        {
            Logging.LogInfoMessage("Acknowledge Alarm: ID = {0}", id);
            // Values are concatenated without URL encoding. For example, id 7, ackCode x and
            // client c1 give "/AckAlarm?address=c1&id=7&ackCode=x".
            string request = "/AckAlarm" + "?address=" + clientID + "&id=" + id + "&ackCode=" + ackCode;
            SendRequestToServer(clientID, request);
        }

        public void RequestReport(int repNum, string clientID)
        {
            Logging.LogInfoMessage("Request Report: Num = {0}", repNum);
            string request = "/ReportRequest" + "?address=" + clientID + "&reportNumber=" + repNum;
            SendRequestToServer(clientID, request);
        }

        public void RequestReportItem(int repNum, int itemNum, string clientID)
        {
            Logging.LogInfoMessage("Request Report Item: Num = {0}, Item = {1}", repNum, itemNum);
            string request = "/ReportItemRequest" + "?address=" + clientID + "&reportNumber=" + repNum + "&itemNumber=" + itemNum;
            SendRequestToServer(clientID, request);
        }

        public void RequestAllAlarms(string clientID)
        {
            Logging.LogInfoMessage("CLIENT {0} - Request All Alarms", clientID);
            // The type is always 0 here.
            string request = String.Format("/RequestAlarm?address={0}&type=0", clientID);
            SendRequestToServer(clientID, request);
        }

        //
        // Privates
        //
        private void UnRegisterWithServer()
        {
            Logging.LogInfoMessage("UnRegisterWithServer: clientID = {0}", m_clientID);
            // Confirmation comes back later as UNREGISTRATION_SUCCESSFUL, which closes the stream
            // in ServerRequestProcess.
            ValleVex.Singleton<M911ServerInterface>.Instance.UnregisterWithServer(m_clientID);
        }

        private void SendRequestToServer(string clientID, string message)
        {
            // A null stream means no stream is registered for this client, so the request is
            // logged and dropped.
            SslStream secureStream = ValleVex.Singleton<M911ServerInterface>.Instance.FindClientStream(clientID);

            if (secureStream != null)
            {
                ValleVex.Singleton<M911SendInterface>.Instance.SendRequestToServer(secureStream, message);
            }
            else
            {
                Logging.LogErrorMessage("CLIENT {0} - Unexpected Error - client no longer active", clientID);
            }
        }

        //
        // Public - main start and stop functions called by web forms
        //
        public void StartSecureClientAsync(string clientID, string sessionID, NewEventsReceivedCallback callback)
        {
            // Web client interface
            m_eventsCallback = callback;
            // Only stores the callback; no network work happens here.
            Logging.LogWarnMessage("Adding subscription for web client {0}/{1}", clientID, sessionID);
        }

        public void EndSecureClientAsync(string clientID, string sessionID)
        {
            Logging.LogDebugMessage("Stopping comms for web client {0}/{1}", clientID, sessionID );
            // Unregisters the m_clientID given to the constructor, not the clientID argument.
            UnRegisterWithServer();
        }

        public bool OpenSecureClientAsync(string clientID, string sessionID, ChannelOpenStatusCallback callback)
        {
            m_channelOpenCallback = callback;
            // No events reach the web client until StartSecureClientAsync sets a callback again.
            m_eventsCallback = null;        // Clobber any existing events

            // Each open creates a fresh receive interface and subscribes both handlers before the
            // channel is started, so no request can reach an unsubscribed receiver.
            m_receiveInterface = new M911ReceiveInterface();
            m_receiveInterface.ServerRequestReceived += ServerRequestReceivedOnHC;
            m_receiveInterface.ServerChannelOpenError += ServerChannelOpenError;

            Logging.LogWarnMessage("(Start) Adding subscription channel for web client {0}/{1}", clientID, sessionID);

            // True only means the start call succeeded. Whether registration worked arrives later
            // as a REGISTRATION_SUCCESSFUL or REGISTRATION_UNSUCCESSFUL request.
            if (serverInterface.StartSecureClient(clientID, sessionID, true, ServerChannelOpenError, m_receiveInterface))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static void ServerChannelOpenError(string requestName, string message, string clientID)
        {
            // Only a channel-open failure with a known client is reported, always with false.
            // Other request names are ignored.
            if (requestName == M911ReceiveInterface.CHANNEL_OPEN_FAILURE && clientID != null)
            {
                if (m_channelOpenCallback != null)
                {
                    m_channelOpenCallback(message, clientID, false);
                }
            }
        }

        public ServerRequestStatus ServerRequestReceivedOnHC(string requestName, string message, SslStream workStream)
        {
            Logging.LogWarnMessage("ServerRequestReceivedOnHC: Received '{0}' message from server - {1}", requestName, message);
            return ServerRequestProcess(requestName, message, workStream);
        }

        public ServerRequestStatus ServerRequestProcess(string requestName, string message, SslStream workStream)
        {
            // Lower-casing lets the literal names match any case. The M911ReceiveInterface
            // constants compared below only match if they are lower-case too.
            requestName = requestName.ToLower();
            // Null when the stream belongs to no registered client. The alarm, report, error and
            // refresh branches then answer CLIENT_NOT_REGISTERED.
            string clientID = serverInterface.FindClientID(workStream);

            if (requestName == "sendalarmmessage")
            {
                if (clientID == null)
                {
                    return ServerRequestStatus.CLIENT_NOT_REGISTERED;
                }

                // A null result from the parser is treated as the client no longer being active.
                AlarmModel alarmModel = repository.ParseMelvanorAlarm(message, clientID);
                if (alarmModel != null)
                {
                    Logging.LogInfoMessage("CLIENT {0} - Received 'sendalarmmessage' request: {1}", clientID, alarmModel.TagName);

                    if (m_eventsCallback != null)
                    {
                        m_eventsCallback(alarmModel, clientID, ALARM_RESPONSE);
                    }
                    return ServerRequestStatus.OK;
                }
                else
                {
                    Logging.LogErrorMessage("CLIENT {0} - Received 'sendalarmmessage': Error - client no longer active", clientID);
                    return ServerRequestStatus.CLIENT_NOT_REGISTERED;
                }

            }
            else if (requestName == "sendreportresponse")
            {
                if (clientID == null)
                {
                    return ServerRequestStatus.CLIENT_NOT_REGISTERED;
                }

                // This is the shared Repository's parser, which takes the clientID, not
                // ReportRepository's.
                Report reportModel = repository.ParseMelvanorReport(message, clientID);
                if (reportModel != null)
                {
                    Logging.LogInfoMessage("CLIENT {0} - Received 'sendreportresponse' request: {1}/{2}",
                        clientID, reportModel.ReportNumber, reportModel.ItemNumber);

                    if (m_eventsCallback != null)
                    {
                        m_eventsCallback(reportModel, clientID, REPORT_RESPONSE);
                    }
                    return ServerRequestStatus.OK;
                }
                else
                {
                    Logging.LogErrorMessage("CLIENT {0} - Received 'sendreportresponse': Error - client no longer active", clientID);
                    return ServerRequestStatus.CLIENT_NOT_REGISTERED;
                }

            }
            else if (requestName == "senderrormessage")
            {
                if (clientID == null)
                {
                    return ServerRequestStatus.CLIENT_NOT_REGISTERED;
                }

                Logging.LogInfoMessage("CLIENT {0} - Received 'senderrormessage' request: {1}", clientID, message);

                if (m_eventsCallback != null)
                {
                    m_eventsCallback(message, clientID, ERROR_RESPONSE);
                }
                return ServerRequestStatus.OK;
            }

            else if (requestName == "sendrefreshrequest")
            {
                if (clientID == null)
                {
                    return ServerRequestStatus.CLIENT_NOT_REGISTERED;
                }

                // The flag is set before the callback check, so it is recorded even when no
                // callback is installed.
                repository.ClientConnections[clientID].refreshRequestSent = true;

                if (m_eventsCallback != null)
                {
                    Logging.LogInfoMessage("CLIENT {0} - Sending refreshRequest to client", clientID);
                    m_eventsCallback(message, clientID, REFRESH_REQUEST);
                }
                return ServerRequestStatus.OK;
            }

            else if (requestName == M911ReceiveInterface.REGISTRATION_SUCCESSFUL || requestName == M911ReceiveInterface.REGISTRATION_UNSUCCESSFUL)
            {
                // The same outcome goes to the server interface, the repository, the open callback
                // and the return value: OK on success, SERVICE_UNAVAILABLE on failure.
                connectedToMelvanorServer = (requestName == M911ReceiveInterface.REGISTRATION_SUCCESSFUL);
                serverInterface.RegisterWithServerComplete(workStream, connectedToMelvanorServer);

                if (clientID != null)
                {
                    // Update the client status in model
                    repository.ClientChannelStatus(clientID, connectedToMelvanorServer);

                    if (m_channelOpenCallback != null)
                    {
                        m_channelOpenCallback(message, clientID, connectedToMelvanorServer);
                    }
                }

                return connectedToMelvanorServer ? ServerRequestStatus.OK : ServerRequestStatus.SERVICE_UNAVAILABLE;
            }

            else if (requestName == M911ReceiveInterface.UNREGISTRATION_SUCCESSFUL)
            {
                if (workStream != null)
                {
                    // The server has confirmed unregistration, so the channel's stream is closed
                    // here.
                    workStream.Close();
                }

                Logging.LogDebugMessage("UnRegisterWithServer successful: clientID = {0}", m_clientID);
                return ServerRequestStatus.OK;
            }

            else if (requestName == M911ReceiveInterface.CHANNEL_LOST)
            {
                // A lost channel reaches the web client as ERROR_RESPONSE_FATAL, and only when
                // both a client and a callback are known.
                if (clientID !=null && m_eventsCallback != null)
                {
                    m_eventsCallback(message, clientID, ERROR_RESPONSE_FATAL);
                }
                return ServerRequestStatus.OK;
            }

            // Unrecognised request names are logged and answered with SERVICE_UNAVAILABLE.
            Logging.LogErrorMessage("Received unknown request from server: {0}", requestName);
            return ServerRequestStatus.SERVICE_UNAVAILABLE;
        }


    }
}
