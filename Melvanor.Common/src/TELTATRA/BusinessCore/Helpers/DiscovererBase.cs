/*
 * Keeps a per-category cache of service endpoints, found either by WCF discovery or from a
 * configured address list, and hands them out by category. Refresh passes each endpoint to the
 * subclass's CategorizeEndpoint and groups it under a Category built from the returned system and
 * type. The getters refresh first when the cache is empty, lacks the asked category, or is older
 * than StaleTime. The preferred and peer lookups also compare endpoint hosts with a separately
 * cached list of this machine's addresses. The public methods work under one lock object, which
 * nested calls re-enter since C# locks are reentrant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel.Discovery;
using Melvanor.Common;
using TELTATRA.BusinessCore.MessageData;

namespace TELTATRA.BusinessCore.Helpers {
    public abstract class DiscovererBase {

        protected Dictionary<Category, List<EndpointDiscoveryMetadata>> _cache = new Dictionary<Category, List<EndpointDiscoveryMetadata>>();
        /// <summary>
        /// Last index handed out per category by GetNextEndpoint; it starts at -1 so the first call
        /// returns element 0.
        /// </summary>
        protected Dictionary<Category, int> _roundRobinIndex = new Dictionary<Category, int>();
        protected readonly object _cacheLock = new object();
        /// <summary>
        /// Host names and IP strings treated as this machine, rebuilt by RefreshMyAddresses.
        /// </summary>
        protected List<string> MyAddresses = new List<string> {};

        protected List<AddressConfiguration> AddressConfigurations = new List<AddressConfiguration> { };

        protected abstract Type ServiceInterfaceType { get; }
        protected abstract ModuleInfo CategorizeEndpoint(EndpointDiscoveryMetadata endpoint);

        protected static M9StatusAndDiagnostics m_m9StatusAndDiagnostics;
        protected static M911StatusAndDiagnostics M911LogInformation;

        protected static M9ServerConfiguration m_m9ServerConfiguration;

        /// <summary>
        /// Five minutes by default; both the endpoint cache and the address list expire after this.
        /// </summary>
        protected virtual TimeSpan StaleTime { get { return new TimeSpan(0, 0, 5, 0); } }
        protected DateTime EndpointsLastRefreshed { get; private set; }
        protected DateTime MyAddressesLastRefreshed { get; private set; }

        protected System.ServiceModel.Description.ServiceEndpoint ServiceEndpoint { get; set; }

        protected bool UseDiscovery { get; set; }

        public void Refresh() {
            lock (_cacheLock) {
                // The whole cache is rebuilt, so every category is refreshed together even when
                // only one was asked for.
                _cache.Clear();

                M911LogInformation(M911OutputTarget.ALL, M911EventCategory.GENERAL, "DiscovererBase is "+(UseDiscovery? "USING DISCOVERY":"NOT USING DISCOVERY"));

                var endpoints = (UseDiscovery) ?
                    DiscoveryHelper.DiscoverEndpoints(ServiceInterfaceType):
                    DiscoveryHelper.GetEndpointsFromList(AddressConfigurations, ServiceEndpoint);

                foreach (var endpoint in endpoints) {
                    var moduleInfo = CategorizeEndpoint(endpoint);
                    // Endpoints the subclass cannot categorise (null result) are dropped and never
                    // reach any getter.
                    if (moduleInfo != null) {
                        var category = new Category(moduleInfo.System, moduleInfo.Type);
                        if (!_cache.ContainsKey(category)) {
                            _cache.Add(category, new List<EndpointDiscoveryMetadata>());
                        }
                        _cache[category].Add(endpoint);
                    }
                }
                EndpointsLastRefreshed = DateTime.Now;
            }
        }

        public List<EndpointDiscoveryMetadata> GetAllEndpoints() {
            List<EndpointDiscoveryMetadata> endpoints;
            lock (_cacheLock) {
                if (CacheIsEmptyOrStale()) {
                    Refresh();
                }

                // Flattens all categories into one list, with duplicates removed by Distinct.
                endpoints = _cache.Values.SelectMany(o => o).Distinct().ToList();
            }
            return endpoints;
        }

        public List<EndpointDiscoveryMetadata> GetAllEndpoints(Category category) {
            List<EndpointDiscoveryMetadata> endpoints;
            lock (_cacheLock) {
                if (CacheIsEmptyOrStale(category)) {
                    Refresh();
                }

                // Returns the cached list itself, not a copy, so callers share it until the next
                // Refresh replaces it; an unknown category gets a new empty list.
                endpoints = (_cache.ContainsKey(category)) ? _cache[category] : new List<EndpointDiscoveryMetadata>();
            }
            return endpoints;
        }

        /// <summary>
        /// Prefers an endpoint on this host; with errorEncountered set it tries a different one, so
        /// a caller can retry after a failed call.
        /// </summary>
        public EndpointDiscoveryMetadata GetPreferedEndpoint(Category category, bool errorEncountered = false) {
            EndpointDiscoveryMetadata endpointResult;

            lock (_cacheLock) {
                var endpoints = GetAllEndpoints(category);
                if (!endpoints.Any()) {
                    endpointResult = null;
                }
                else {
                    if (MyAddressesEmptyOrStale()) {
                        RefreshMyAddresses();
                    }
                    
                    try {
                        #region One or some of the endpoints are on my host (server) return one of those first
                        // The first endpoint in cache order whose host matches any of this
                        // machine's addresses counts as local.
                        var endpoint = endpoints.FirstOrDefault(o => DiscoveryHelper.MatchesHost(o.Address.ToString(), MyAddresses.ToArray()));
                        if (endpoint != null) {
                            if (!errorEncountered) {
                                // No error: the local endpoint is used; after an error the first
                                // endpoint whose address differs from it is taken, or the local
                                // one again if it is the only match.
                                endpointResult = endpoint;
                            }
                            else {
                                // Was not able to access the preferred endpoint so let's look for another one...
                                endpointResult = endpoints.FirstOrDefault (o => o.Address != endpoint.Address) ?? endpoint;
                            }
                        }
                        #endregion One or some of the endpoints are on my host (server) return one of those first

                        else {
                            #region Return either the first one or the last one if the caller knows...
                            // No local endpoint: endpoints are sorted by address text and the
                            // first is returned normally, the last after an error, so a retry
                            // moves to another endpoint when two or more exist.
                            endpointResult = (errorEncountered) ? endpoints.OrderBy(o => o.Address.ToString()).LastOrDefault() : endpoints.OrderBy(o => o.Address.ToString()).FirstOrDefault();
                            #endregion Return either the first one or the last one if the caller knows...
                        }
                    }
                    catch (Exception) {
                        // Any exception during the host match falls back to the same address-order
                        // choice as when no local endpoint exists.
                        endpointResult = errorEncountered ? endpoints.OrderBy(o => o.Address.ToString()).LastOrDefault() : endpoints.OrderBy(o => o.Address.ToString()).FirstOrDefault();
                    }
                }
            }
            return endpointResult;
        }

        public List<EndpointDiscoveryMetadata> GetAllPeerEndpoints(Category category) {
            List<EndpointDiscoveryMetadata> endpointResult;

            lock (_cacheLock)
            {
                // The lock is re-entered here and inside GetAllEndpoints, which the same thread
                // may do.
                var endpoints = GetAllEndpoints(category);
                if (!endpoints.Any())
                {
                    endpointResult = null;
                }
                else 
                {
                    if (MyAddressesEmptyOrStale()) {
                        RefreshMyAddresses();
                    }

                    #region Returns all endpoints that are not on my machine
                    // Every local endpoint is left out, wherever it stands in the list. Returns
                    // null, not an empty list, when there are no endpoints.
                    endpointResult = endpoints.Where(o => !DiscoveryHelper.MatchesHost(o.Address.ToString(), MyAddresses.ToArray())).ToList();
                    #endregion Returns all endpoints that are not on my machine
                }
            }
            return endpointResult;
        }

        private bool MyAddressesEmptyOrStale() {
            // After one refresh the list always holds the four loopback entries, so from then on
            // only age triggers a rebuild.
            return !MyAddresses.Any() || DateTime.Now - MyAddressesLastRefreshed > StaleTime;
        }

        private void RefreshMyAddresses() {
            MyAddresses.Clear();
            // Loopback names are added first so they stay in the list even when the DNS lookup
            // fails.
            MyAddresses.Add("localhost");
            MyAddresses.Add("127.0.0.1");
            MyAddresses.Add("0:0:0:0:0:0:0:1");
            MyAddresses.Add("::1");

            #region Lets try to get more of my addresses
            // DNS failures are swallowed, leaving only the loopback entries plus whatever was
            // added before the failure.
            try {
                var hostName = Dns.GetHostName();
                MyAddresses.Add(hostName);
                MyAddresses.AddRange(Dns.GetHostEntry(hostName).AddressList.Select(a => a.ToString()));
            }
            catch (Exception) { }
            #endregion Lets try to get more of my addresses

            // The timestamp is set even after a failed lookup, so a failure is not retried until
            // StaleTime passes.
            MyAddressesLastRefreshed = DateTime.Now;
        }

        public EndpointDiscoveryMetadata GetNextEndpoint(Category category) {
            List<EndpointDiscoveryMetadata> endpoints;
            int newIndex;
            lock (_cacheLock) {
                endpoints = GetAllEndpoints(category);

                // Unlike the other getters, an empty category throws here instead of returning
                // null or an empty list.
                if (!endpoints.Any()) { throw new Exception("No endpoint found for the specified category " + category); }

                if (!_roundRobinIndex.ContainsKey(category)) { _roundRobinIndex.Add(category, -1); }

                #region get the next index
                _roundRobinIndex[category]++;
                newIndex = _roundRobinIndex[category];
                // Wraps to the start: with 3 endpoints the index goes -1 to 0, 1, 2, then 3 is not
                // below the count and resets to 0.
                if (endpoints.Count <= newIndex) { newIndex = _roundRobinIndex[category] = 0; }
                #endregion get the next index
            }
            // Indexed after leaving the lock, using the list fetched inside it.
            return endpoints[newIndex];
        }

        private bool CacheIsEmptyOrStale(Category category = null) {
            // A category with no cached entry counts as stale, so a request for it triggers a
            // Refresh each time until an endpoint falls into it.
            if (_cache.Any() && (category == null || _cache.ContainsKey(category))) {
                return DateTime.Now - EndpointsLastRefreshed > StaleTime;
            }

            return true;
        }

        public List<string> GetAllSystems() {
            lock (_cacheLock) {
                if (CacheIsEmptyOrStale()) {
                    Refresh();
                }

                // Systems come from the category keys, so each name appears once even if it has
                // several types.
                return _cache.Keys.Select(category => category.System).Distinct().ToList();
            }
        }
    }
}
