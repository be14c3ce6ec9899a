/*
 * Wraps single calls to the bridge service for alarm events, acknowledgements, reports, report
 * items and health. Each call creates a new client, points it at a discovered endpoint's address,
 * logs the target host and port, and makes one request. The using block then disposes the client.
 * On any exception the client is aborted and the exception is rethrown, so callers decide how to
 * handle the failure. Only the health request logs the exception message before rethrowing. No
 * client is shared between calls.
 */
using System;
using System.ServiceModel.Discovery;
using Melvanor.Common;

namespace Melvanor.Server
{
    class SasamatBridgeClientHelper
    {
        /// <summary>
        /// The address argument goes to the bridge unchanged; the endpoint only decides where the
        /// call is sent.
        /// </summary>
        public static void RequestAlarm(EndpointDiscoveryMetadata endpoint, string address, Melvanor.Server.SasamatBridge.eventType type)
        {
            using (var client = new Melvanor.Server.SasamatBridge.SasamatBridgeClient())
            {
                // This replaces the client's configured default address. The endpoint and its
                // Address must be non-null, because the log line below reads Address.Uri.
                client.Endpoint.Address = endpoint.Address;
                try
                {
                                // For an endpoint whose URI host is srv1 and port is 8000, this
                                // logs "Sending RequestAlarm to endpoint: srv1:8000".
                                M9StatusAndDiagnostics.M911LogS(
                                    string.Format("Sending RequestAlarm to endpoint: {0}:{1}\n", endpoint.Address.Uri.Host,
                                                  endpoint.Address.Uri.Port));

                    client.RequestEvent(address, type);
                }
                catch (System.Exception)
                {
                    // Aborting first means the later Dispose does not try a graceful close on a
                    // faulted channel, which could throw and hide this exception.
                    client.Abort();
                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }
            }
        }
        /// <summary>
        /// Same pattern as RequestAlarm; id and ackCode are passed through unchanged.
        /// </summary>
        public static void RequestAck(EndpointDiscoveryMetadata endpoint, string address, string id, string ackCode)
        {
            using (var client = new Melvanor.Server.SasamatBridge.SasamatBridgeClient())
            {
                client.Endpoint.Address = endpoint.Address;
                try
                {
                    M9StatusAndDiagnostics.M911LogS(
                        string.Format("Sending RequestAck to endpoint: {0}:{1}\n", endpoint.Address.Uri.Host,
                                      endpoint.Address.Uri.Port));

                    client.RequestAck(address, id, ackCode);
                }
                catch (System.Exception)
                {
                    client.Abort();
                    throw;
                }
            }
        }
        /// <summary>
        /// Same pattern; reportNumber is forwarded without any range check here.
        /// </summary>
        public static void RequestReport(EndpointDiscoveryMetadata endpoint, string address, int reportNumber)
        {
            using (var client = new Melvanor.Server.SasamatBridge.SasamatBridgeClient())
            {
                client.Endpoint.Address = endpoint.Address;
                try
                {
                    M9StatusAndDiagnostics.M911LogS(
                        string.Format("Sending RequestReport to endpoint: {0}:{1}\n", endpoint.Address.Uri.Host,
                                      endpoint.Address.Uri.Port));

                    client.RequestReport(address, reportNumber);
                }
                catch (System.Exception)
                {
                    client.Abort();
                    throw;
                }
            }
        }
        /// <summary>
        /// Same pattern, adding itemNumber to select an item within the report.
        /// </summary>
        public static void RequestReportItem(EndpointDiscoveryMetadata endpoint, string address, int reportNumber, int itemNumber)
        {
            using (var client = new Melvanor.Server.SasamatBridge.SasamatBridgeClient())
            {
                client.Endpoint.Address = endpoint.Address;
                try
                {
                    M9StatusAndDiagnostics.M911LogS(
                        string.Format("Sending RequestReportItem to endpoint: {0}:{1}\n", endpoint.Address.Uri.Host,
                                      endpoint.Address.Uri.Port));

                    client.RequestReportItem(address, reportNumber, itemNumber);
                }
                catch (System.Exception)
                {
                    client.Abort();
                    throw;
                }
            }
        }
        public static void RequestHealth(EndpointDiscoveryMetadata endpoint, string address)
        {
            using (var client = new Melvanor.Server.SasamatBridge.SasamatBridgeClient())
            {
                client.Endpoint.Address = endpoint.Address;
                try
                {
                    M9StatusAndDiagnostics.M911LogS(
                        string.Format("Sending RequestHealth to endpoint: {0}:{1}\n", endpoint.Address.Uri.Host,
                                      endpoint.Address.Uri.Port));

                    client.RequestHealth(address);
                }
                catch (System.Exception ex)
                {
                    // Only this wrapper records the failing address and message before rethrowing.
                    M9StatusAndDiagnostics.M911LogS(
                        string.Format("SasamatBridgeClientHelper::RequestHealth client.RequestHealth({0}): exception {1}\n", address, ex.Message));
                    client.Abort();
                    throw;
                }
            }
        }
    }
}
