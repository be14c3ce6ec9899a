/*
 * Runs the WCF endpoint the alarm bridges call and turns each callback into a message for a
 * client. StartSasamatService opens a ServiceHost for SasamatServer3, whose methods serialize a
 * data contract with GetJson and pass it to M9ClientCommunications.SendResponseToMobileClient.
 * Only alarm events are sent with storeEvent set, so only they are stored and pushed. Health
 * replies go to HealthManager, while report replies and errors pass through ReportRequestManager,
 * which can hold an error back. StopSasamatService closes the host.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Melvanor.Common;

namespace Melvanor.Server
{
    /// <summary>
    /// Hosts the WCF service the alarm bridge calls back on (ISasamatServer3); its base address
    /// and endpoint come from the server's .config file.
    /// </summary>
    public static class SasamatService
    {
        private static M911StatusAndDiagnostics M911LogInformation;
        private static M911StatusAndDiagnostics M911LogError;

        public static ServiceHost WCFHost { get; private set; }

        public static bool StartSasamatService(M9StatusAndDiagnostics m9StatusAndDiagnostics)
        {
            M911LogInformation = new M911StatusAndDiagnostics(m9StatusAndDiagnostics.M9LogInformation);
            M911LogError = new M911StatusAndDiagnostics(m9StatusAndDiagnostics.M9LogError);
            try
            {
                WCFHost = new ServiceHost(typeof(SasamatServer3));
                WCFHost.Open();
                // Mono's ServiceHost.Open leaves an ambient transaction on this thread, which every
                // later SQLite connection would enlist in.
                System.Transactions.Transaction.Current = null;
                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.BridgeServices, "Bridge service listening at {0}", WCFHost.BaseAddresses[0]);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in creating or opening the host is logged to every output target,
                // and the method returns false.
                M911LogError(M911OutputTarget.ALL, M911EventCategory.BridgeServices, "Unable to start the bridge service: {0}", ex.Message);
            }
            return false;
        }

        public static void StopSasamatService()
        {
            try
            {
                if (WCFHost != null)
                {
                    // Close lets calls already in progress finish. If it throws, Abort tears the
                    // host down at once. WCFHost is not cleared afterwards.
                    WCFHost.Close();
                }
            }
            catch (Exception ex)
            {
                WCFHost.Abort();
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.BridgeServices, "Bridge service closed with an error: {0}", ex.Message);
            }
        }

        public static string GetJson(object toSerialize, Type type)
        {
            // Every message body the clients get is serialized here, as the given type.
            return ValleVex.Json.SerializeJson(toSerialize, type);
        }

        /// <summary>
        /// Sends a client an error message (/senderrormessage).
        /// </summary>
        public static void SendErrorMessage(string address, string id, errorType type, string description)
        {
            string json = GetJson(new errorMessage { id = id, type = type, description = description }, typeof(errorMessage));
            // Sent with storeEvent false, so an error reaches only a connected client and is
            // neither stored nor pushed.
            ValleVex.Singleton<M9ClientCommunications>.Instance.SendResponseToMobileClient(address, "/senderrormessage", json, null, false);
        }
    }

    /// <summary>
    /// The bridge's callbacks: each one becomes a message to the client at the given address.
    /// </summary>
    public class SasamatServer3 : ISasamatServer3
    {
        public void SendEventMessage(string address, string id, bool active, bool acked, string body, string system)
        {
            // errcode is left unset, so it goes out as 0.
            string json = SasamatService.GetJson(new alarmMessage { Id = id, Active = active, Acked = acked, Body = body }, typeof(alarmMessage));
            // body serves as both the alarm text in the JSON and the push notification text.
            // storeEvent true keeps the event for push devices. The system name is not used.
            ValleVex.Singleton<M9ClientCommunications>.Instance.SendResponseToMobileClient(address, "/sendalarmmessage", json, body, true);
        }

        /// <summary>
        /// An error that answers a pending report request is held until that request times out;
        /// any other error goes to the client at once.
        /// </summary>
        public void SendErrorResponse(string address, errorType type, string description, string system)
        {
            // The id "-1" is sent when the error has no id of its own.
            SendErrorResponseWithId(address, "-1", type, description, system);
        }

        public void SendErrorResponseWithId(string address, string id, errorType type, string description, string system)
        {
            // HandleErrorResponse returns true when it takes the error for a pending report
            // request; in that case nothing is sent now.
            if (!ReportRequestManager.Singleton.HandleErrorResponse(address, description))
            {
                SasamatService.SendErrorMessage(address, id, type, description);
            }
        }

        public void SendHealthResponse(string address, healthResponseType type, string status, string system)
        {
            // Nothing is sent to the client here; the reply is handed to HealthManager along with
            // the system that gave it.
            HealthManager.Singleton.HandleHealthRequestResponse(address, system, type, status);
        }

        public void SendReportResponse(string address, int reportNumber, int itemNumber, int itemCount, string body, string system)
        {
            // The manager is told that this item of the report arrived, and then the item is
            // forwarded without being stored.
            ReportRequestManager.Singleton.InformReportResponse(address, reportNumber, itemNumber);
            string json = SasamatService.GetJson(new reportMessage { reportNumber = reportNumber, itemNumber = itemNumber, itemCount = itemCount, body = body },
                                                 typeof(reportMessage));
            ValleVex.Singleton<M9ClientCommunications>.Instance.SendResponseToMobileClient(address, "/sendreportresponse", json, null, false);
        }

        /// <summary>
        /// Every connected client is asked to refresh.
        /// </summary>
        public void SendRefreshRequest(string system)
        {
            // The loop runs over a copy of the addresses, so devices removed during it, as a
            // failed write removes one, do not disturb the enumeration.
            foreach (string address in new System.Collections.Generic.List<string>(MobileDeviceAddressManagement.GetMobileDeviceData().Keys))
            {
                ValleVex.Singleton<M9ClientCommunications>.Instance.SendResponseToMobileClient(address, "/sendrefreshrequest", SasamatService.GetJson(system, typeof(string)), null, false);
            }
        }
    }

    /// <summary>
    /// The field names are the JSON keys; the web client reads the same names into
    /// MelvanorAlarmModel.
    /// </summary>
    [DataContract]
    public class alarmMessage
    {
        [DataMember] public string Id;
        [DataMember] public bool Active;
        [DataMember] public bool Acked;
        [DataMember] public string Body;
        [DataMember] public int errcode;
    }

    [DataContract]
    public class reportMessage
    {
        /// <summary>
        /// itemNumber and itemCount let the client tell which item of how many this is.
        /// </summary>
        [DataMember] public int reportNumber;
        [DataMember] public int itemNumber;
        [DataMember] public int itemCount;
        [DataMember] public string body;
    }

    [DataContract]
    public class errorMessage
    {
        [DataMember] public string id;
        [DataMember] public errorType type;
        [DataMember] public string description;
    }
}
