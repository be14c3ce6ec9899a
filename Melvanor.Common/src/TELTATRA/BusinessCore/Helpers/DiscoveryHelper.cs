using Melvanor.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel.Discovery;
using System.Text;

namespace TELTATRA.BusinessCore.Helpers
{
    /// <summary>
    /// This class contains a helper methods for WCF discovery.
    /// </summary>
    public static class DiscoveryHelper
    {
        /// <summary>
        /// Helper method which checks if address contains one of target addresses.
        /// </summary>
        /// <param name="address">Should be in the form "http://foo:80"</param>
        /// <param name="target">Should be an array of IPs or host names, such as localhost, 127.0.0.1, or 10.2.1.1</param>
        public static bool MatchesHost(string address, params string[] target)
        {
            return target.Any(
                s => address.StartsWith("http://" + s + ":", StringComparison.InvariantCultureIgnoreCase) ||
                         address.StartsWith("https://" + s + ":", StringComparison.InvariantCultureIgnoreCase) ||
                         address.StartsWith("http://" + s + "/", StringComparison.InvariantCultureIgnoreCase) ||
                         address.StartsWith("https://" + s + "/", StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Use discovery to discover endpoint from the users LAN.
        /// </summary>
        /// <param name="contractType">Contract type to restrict the search to.</param>
        /// <returns>A list of discovered endpoints.</returns>
        public static Collection<EndpointDiscoveryMetadata> DiscoverEndpoints(Type contractType)
        {
            // Probes over UDP multicast, so only services on the local network segment answer.
            var finder = new DiscoveryClient(new UdpDiscoveryEndpoint());
            var findCriteria = new FindCriteria(contractType)
            {
                Duration = new TimeSpan(0, 0, 3)
            };
            var oFind = finder.Find(findCriteria);
            // The client is closed before returning; if Find throws, Close is never reached.
            finder.Close();
            return oFind.Endpoints;
        }

        /// <summary>
        /// Uses endpoint metadata from discovery to create a list of endpoint metadata based on a list of configured WCF addresses.
        /// </summary>
        /// <param name="addressConfigurations">List of address specified by the user.</param>
        /// <param name="endpoint">Endpoint metadata obtained from discovery.</param>
        /// <returns>List of endpoint metadata resolved from configured set of addresses.</returns>
        public static Collection<EndpointDiscoveryMetadata> GetEndpointsFromList(List<AddressConfiguration> addressConfigurations,
            System.ServiceModel.Description.ServiceEndpoint endpoint)
        {
            var endpointList = new Collection<EndpointDiscoveryMetadata>();
            string scheme = endpoint.Address.Uri.Scheme;
            string localPath = endpoint.Address.Uri.LocalPath;

            // Each configured address gets its own copy of the metadata, keeping the endpoint's
            // scheme and path but replacing host and port.
            foreach (AddressConfiguration address in addressConfigurations)
            {
                var metadata = EndpointDiscoveryMetadata.FromServiceEndpoint(endpoint);
                // If the endpoint yields no metadata, the loop stops and whatever was built so far
                // is returned.
                if (metadata == null) return endpointList;
                metadata.Address = new System.ServiceModel.EndpointAddress(BuildAddressString(scheme, address.Host, address.Port, localPath));
                endpointList.Add(metadata);
            }

            return endpointList;
        }

        /// <summary>
        /// Helper method to build URI address.
        /// </summary>
        /// <param name="scheme">Scheme such as HTTP, HTTPS, TCP, ...</param>
        /// <param name="host">Host name such as localhost, 127.0.0.1, 10.2.1.1</param>
        /// <param name="port">Port number to use.</param>
        /// <param name="localPath">URI/path of the endpoint.</param>
        /// <returns>A valid URI.</returns>
        private static string BuildAddressString(string scheme, string host, int port, string localPath)
        {
            var sb = new StringBuilder();

            sb.Append(scheme);
            sb.Append("://");
            sb.Append(host);
            sb.Append(':');
            sb.Append(port);
            sb.Append(localPath);

            return sb.ToString();
        }
    }
}
