/*
 * Turns client requests into calls on the alarm bridge systems. Alarm, acknowledgement and report
 * requests fan out through InvokeEverySystem to every system the bridge discoverer knows. Health
 * requests go to HealthManager, and report requests are first registered with
 * ReportRequestManager. A client's stored events are replayed through M9ClientCommunications. The
 * loggers are static fields that only the constructor sets, so an instance must exist before the
 * static RequestAlarm can log a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Discovery;
using Melvanor.Common;
using Melvanor.Common.SQLite;
using Melvanor.Server.SasamatBridge;
using TELTATRA.BusinessCore.Helpers;

namespace Melvanor.Server
{
    /// <summary>
    /// Sends the clients' requests to every alarm bridge system through Invoker; the bridges
    /// answer on the ISasamatServer3 callbacks.
    /// </summary>
    public class M9BridgeCommunications
    {
        /// <summary>
        /// The module type the bridges report in their ModuleInfo.
        /// </summary>
        public const string BRIDGE_TYPE = "Melvanor";

        /// <summary>
        /// Shared by every instance and by the static methods; each new instance replaces them.
        /// </summary>
        private static M911StatusAndDiagnostics M911LogInformation;
        private static M911StatusAndDiagnostics M911LogWarning;

        /// <summary>
        /// With refreshEndpoints the bridge endpoints are looked up at once rather than on the
        /// first request.
        /// </summary>
        public M9BridgeCommunications(M9StatusAndDiagnostics m9StatusAndDiagnostics, bool refreshEndpoints)
        {
            M911LogInformation = new M911StatusAndDiagnostics(m9StatusAndDiagnostics.M9LogInformation);
            M911LogWarning = new M911StatusAndDiagnostics(m9StatusAndDiagnostics.M9LogWarning);
            if (refreshEndpoints)
            {
                SasamatBridgeDiscoverer.Singleton.Refresh();
            }
        }

        /// <summary>
        /// Sends the client its stored events, oldest first, and clears them.
        /// </summary>
        public bool HandleRequestPushInfo(string address)
        {
            var client = ValleVex.Singleton<M9ClientCommunications>.Instance;
            List<EventData> events;
            if (!M9ClientCommunications.GetEventData().TryGetValue(address, out events))
            {
                // A client with no stored events has nothing to send, which counts as success.
                return true;
            }
            foreach (EventData ed in events)
            {
                // Sent with storeEvent false so a replayed event is not stored and pushed again.
                // The first failed write returns before ClearEventData, so all the client's events
                // stay stored for a later request, including those already sent.
                if (!client.SendResponseToMobileClient(address, ed.command, ed.payload, null, false))
                {
                    return false;
                }
            }
            return M9ClientCommunications.ClearEventData(address);
        }

        public static bool RequestAlarm(string address, eventType type)
        {
            Action<EndpointDiscoveryMetadata, string, eventType> request = SasamatBridgeClientHelper.RequestAlarm;
            return InvokeEverySystem(request, "RequestAlarm", address, type);
        }

        public bool RequestAck(string address, string id, string ackCode)
        {
            Action<EndpointDiscoveryMetadata, string, string, string> request = SasamatBridgeClientHelper.RequestAck;
            return InvokeEverySystem(request, "RequestAck", address, id, ackCode);
        }

        public bool RequestHealth(string address)
        {
            // Always true: HealthManager asks the systems and gathers their replies itself, so no
            // delivery result is known here.
            HealthManager.Singleton.RequestHealth(address, M911LogInformation);
            return true;
        }

        public bool RequestReport(string address, int reportNumber)
        {
            // Registered before the bridges are asked, so a report reply or error that arrives
            // during the call finds the pending request. It is registered even when no bridge is
            // reached.
            ReportRequestManager.Singleton.InformRequestReport(address, reportNumber);
            Action<EndpointDiscoveryMetadata, string, int> request = SasamatBridgeClientHelper.RequestReport;
            return InvokeEverySystem(request, "RequestReport", address, reportNumber);
        }

        public bool RequestReportItem(string address, int reportNumber, int itemNumber)
        {
            ReportRequestManager.Singleton.InformRequestReport(address, reportNumber, itemNumber);
            Action<EndpointDiscoveryMetadata, string, int, int> request = SasamatBridgeClientHelper.RequestReportItem;
            return InvokeEverySystem(request, "RequestReportItem", address, reportNumber, itemNumber);
        }

        /// <summary>
        /// True when at least one bridge system took the request.
        /// </summary>
        private static bool InvokeEverySystem(Delegate request, string name, params object[] args)
        {
            // Each tuple pairs a system with whether the call reached it. With two systems where
            // one fails, the result is true. When both fail, or the list is empty, the warning
            // names the request and args[0], which is the client address in every caller.
            List<Tuple<string, bool>> results = Invoker.TryInvokeEverySystem(request, SasamatBridgeDiscoverer.Singleton, BRIDGE_TYPE, args);
            if (!results.Any(r => r.Item2))
            {
                M911LogWarning(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.BridgeServices, "{0} for {1} reached no bridge system", name, args[0]);
                return false;
            }
            return true;
        }
    }
}
