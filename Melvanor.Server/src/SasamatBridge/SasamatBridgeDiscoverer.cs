/*
 * Finds endpoints of the bridge service and decides which to keep. One shared instance is created
 * by a static initializer. Its constructor loads the server configuration, takes the discovery
 * switch and address list from it, and sets ServiceEndpoint from a new client's default endpoint.
 * CategorizeEndpoint, overriding the base class, probes a given endpoint by asking it for its
 * module information. It returns that information only when it names a system, and returns null on
 * any failure.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using Melvanor.Common;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.MessageData;

namespace Melvanor.Server.SasamatBridge
{
    class SasamatBridgeDiscoverer : DiscovererBase
    {
        #region Singleton Management

        /// <summary>
        /// Built once, on first use of the type, so every caller of Singleton shares the same
        /// configuration and diagnostics objects.
        /// </summary>
        private static readonly SasamatBridgeDiscoverer _instance = new SasamatBridgeDiscoverer();

        public static SasamatBridgeDiscoverer Singleton
        {
            get { return _instance; }
        }
        #endregion

    private SasamatBridgeDiscoverer()
        {
            m_m9StatusAndDiagnostics = new M9StatusAndDiagnostics();
            M911LogInformation =
                new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
            m_m9ServerConfiguration = new M9ServerConfiguration();
            // A configuration failure is only logged; construction goes on and still reads
            // UseDiscovery and Addresses below.
            if (!m_m9ServerConfiguration.InitializeServerConfiguration(m_m9StatusAndDiagnostics, true))
            {
                 M911LogInformation(M911OutputTarget.M911File, M911EventCategory.SASAMAT_SERVER, "Discoverer failed to initialize configuration");
            }

            UseDiscovery = M9ServerConfiguration.BridgeConfiguration.UseDiscovery;
            AddressConfigurations = M9ServerConfiguration.BridgeConfiguration.Addresses;

            ServiceEndpoint = (new SasamatBridgeClient()).Endpoint;
        }

        protected override Type ServiceInterfaceType
        {
            get { return typeof(ISasamatBridge); }
        }

        /// <summary>
        /// Points a short-lived client at the discovered address; the endpoint is kept only if the
        /// call succeeds and reports a system.
        /// </summary>
        protected override ModuleInfo CategorizeEndpoint(EndpointDiscoveryMetadata endpoint)
        {
            using (var client = new SasamatBridgeClient())
            {
                client.Endpoint.Address = endpoint.Address;
                M911LogInformation(M911OutputTarget.M911File, M911EventCategory.SASAMAT_SERVER, "CategorizeEndpoint for {0}", endpoint.Address);
                try
                {
                    ModuleInfo mi = client.GetModuleInfo();
                    // The null check in this message keeps the log line readable when the module
                    // reports no system.
                    M911LogInformation(M911OutputTarget.M911File, M911EventCategory.SASAMAT_SERVER, "CategorizeEndpoint for {0} found system {1}", endpoint.Address, mi.System ?? "null");
                    // A reply with a null System counts as no match. If mi itself were null,
                    // reading mi.System throws and the general catch below returns null.
                    return mi.System != null ? mi : null;
                }
                catch (System.ServiceModel.Security.SecurityNegotiationException ex)
                {
                    m_m9StatusAndDiagnostics.M9LogError(M911OutputTarget.M911File, M911EventCategory.SASAMAT_SERVER, "CategorizeEndpoint for {0} failed while negotiating security.  All Mobile-911 servers, WIN-911 V7 Bridge services, and WIN-911 V8 Mobile-911 Runtime services must run in the same account (same name and password) and must have administrative permissions. {1}", endpoint.Address, ex.Message);
                    // Aborting before the using block disposes the client avoids a graceful close
                    // on a faulted channel, which could throw and replace the logged failure.
                    client.Abort();
                    return null;
                }
                catch (System.Exception ex)
                {
                    // Any other failure is logged as information rather than as an error, and the
                    // endpoint is dropped.
                    M911LogInformation(M911OutputTarget.M911File, M911EventCategory.SASAMAT_SERVER, "CategorizeEndpoint for {0} failed: {1}", endpoint.Address, ex.Message);
                    client.Abort();
                    return null;
                }
            }
        }
    }
}
