/*
 * Calls a caller-supplied delegate against service endpoints found by a DiscovererBase, passing
 * the chosen endpoint as the delegate's first argument ahead of the caller's own arguments. The
 * public Try methods pick their targets differently: the preferred endpoint, the next one in
 * rotation, all endpoints of a category, all peer endpoints, every known endpoint, or the
 * preferred endpoint of each system. Each makes one attempt, and if that fails it calls
 * discoverer.Refresh() and makes one more. Failures are reported as false or as a failed entry
 * rather than thrown. Logging goes through two delegates bound once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Discovery;
using Melvanor.Common;

namespace TELTATRA.BusinessCore.Helpers
{
    public static class Invoker
    {
        /// <summary>
        /// One diagnostics instance is shared by all calls. The two delegate fields below wrap its
        /// information and error logging methods, so every method logs through the same object.
        /// </summary>
        private static M9StatusAndDiagnostics m_m9StatusAndDiagnostics;
        private static M911StatusAndDiagnostics M911LogInformation;
        private static M911StatusAndDiagnostics M911LogError;

        /// <summary>
        /// Runs once before the first use of Invoker, so the log delegates are set before any Try
        /// method runs.
        /// </summary>
        static Invoker()
        {
            m_m9StatusAndDiagnostics = new M9StatusAndDiagnostics();
            M911LogInformation = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
            M911LogError = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogError);
        }
        /**
        * Try and find and invoke the call on the preferred endoint. Return false if there are no peers or the call failed.
        */
        public static bool TryInvokePreferred(Delegate method, DiscovererBase discoverer, string system, string type, params object[] args)
        {
            // The result is discarded; only whether the call went through is returned.
            object result;
            return TryInvokePreferred(method, discoverer, system, type, out result, args);
        }
        /// <summary>
        /// Only an exception triggers the retry; a missing endpoint returns false at once. The
        /// second attempt follows a Refresh and passes errorEncountered: true to
        /// GetPreferedEndpoint. If the retry also throws, false is returned and result stays null.
        /// </summary>
        public static bool TryInvokePreferred(Delegate method, DiscovererBase discoverer, string system, string type, out object result, params object[] args)
        {
            result = null;
            try
            {
                return DoInvokePreferred(method, discoverer, system, type, out result, args);
            }
            catch (Exception e)
            {
                // Refresh the endpoint cache and try again
                discoverer.Refresh();
                try
                {
                    return DoInvokePreferred(method, discoverer, system, type, out result, args, errorEncountered: true);
                }
                catch (Exception e2)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns false without invoking when no preferred endpoint exists for the system and
        /// type; otherwise it logs the target and invokes. True means the delegate returned,
        /// whatever its value. Any exception the delegate raises propagates to the caller, which
        /// decides whether to retry.
        /// </summary>
        private static bool DoInvokePreferred(Delegate method, DiscovererBase discoverer, string system, string type, out object result, IEnumerable<object> args, bool errorEncountered = false)
        {
            EndpointDiscoveryMetadata endpoint = discoverer.GetPreferedEndpoint(new Category(system, type), errorEncountered);
            if (endpoint == null)
            {
                result = null;
                return false;
            }
            string psLogMessage = string.Format("DoInvokePreferred() for method {0} on system {1} at endpoint {2}", method.Method.Name, system, endpoint.Address.ToString());
            M911LogInformation.Invoke(M911OutputTarget.ALL, M911EventCategory.COMMUNICATIONS, psLogMessage);
            result = method.DynamicInvoke(PrependEndpoint(endpoint, args));
            return true;
        }

        /**
        * Try and find and invoke the call on the next endoint
        */
        public static bool TryInvokeRoundRobin(Delegate method, DiscovererBase discoverer, string system, string type, params object[] args)
        {
            object result;
            return TryInvokeRoundRobin(method, discoverer, system, type, out result, args);
        }
        /// <summary>
        /// Uses the same retry pattern as TryInvokePreferred, except that the second attempt passes
        /// no error flag; it simply asks GetNextEndpoint again after Refresh.
        /// </summary>
        public static bool TryInvokeRoundRobin(Delegate method, DiscovererBase discoverer, string system, string type, out object result, params object[] args)
        {
            result = null;
            try
            {
                return DoInvokeRoundRobin(method, discoverer, system, type, out result, args);
            }
            catch (Exception e)
            {
                // Refresh the endpoint cache and try again
                discoverer.Refresh();
                try
                {
                    return DoInvokeRoundRobin(method, discoverer, system, type, out result, args);
                }
                catch (Exception e2)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Works like DoInvokePreferred, but takes the endpoint from GetNextEndpoint and writes no
        /// log entry.
        /// </summary>
        private static bool DoInvokeRoundRobin(Delegate method, DiscovererBase discoverer, string system, string type, out object result, IEnumerable<object> args)
        {
            EndpointDiscoveryMetadata endpoint = discoverer.GetNextEndpoint(new Category(system, type));
            if (endpoint == null)
            {
                result = null;
                return false;
            }
            result = method.DynamicInvoke(PrependEndpoint(endpoint, args));
            return true;
        }

        /**
        * Try and find and invoke the call on all endpoints
        */
        public static bool TryInvokeAll(Delegate method, DiscovererBase discoverer, string system, string type, params object[] args)
        {
            List<object> results;
            return TryInvokeAll(method, discoverer, system, type, out results, args);
        }
        /// <summary>
        /// Here the retry is driven by DoInvokeAll returning false, not by an exception, because
        /// DoInvokeAll swallows per-endpoint failures. The second pass calls every endpoint again,
        /// including those that succeeded the first time, and replaces result. An exception outside
        /// the calls, such as one from GetAllEndpoints, returns false with no retry.
        /// </summary>
        public static bool TryInvokeAll(Delegate method, DiscovererBase discoverer, string system, string type, out List<object> result, params object[] args)
        {
            result = new List<object>();
            try
            {
                if (!DoInvokeAll(method, discoverer.GetAllEndpoints(new Category(system, type)), out result, args))
                {
                    // Refresh the endpoint cache
                    discoverer.Refresh();
                    if (!DoInvokeAll(method, discoverer.GetAllEndpoints(new Category(system, type)), out result, args))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// Calls each endpoint in turn, continues past failures, and reports success only if every
        /// call returned without throwing. Null return values count as successes but are not added,
        /// so result can be shorter than the number of successes. For example, with three endpoints
        /// where one throws and one returns null, result holds one value and the method returns
        /// false. An empty list returns true, since 0 equals 0.
        /// </summary>
        private static bool DoInvokeAll(Delegate method, List<EndpointDiscoveryMetadata> endpoints, out List<object> result, object[] args)
        {
            result = new List<object>();
            int successfulCalls = 0;
            foreach (EndpointDiscoveryMetadata endpoint in endpoints)
            {
                try
                {
                    object retVal = method.DynamicInvoke(PrependEndpoint(endpoint, args));
                    if (retVal != null)
                    {
                        result.Add(retVal);
                    }
                    successfulCalls++;
                }
                catch (Exception e)
                {
                    // This one failed and we continue trying the remaining endpoints
                }
            }
            return (successfulCalls == endpoints.Count);
        }

        /**
        * Try and find and invoke the call on peer endpoints
        */
        public static bool TryInvokeAllPeers(Delegate method, DiscovererBase discoverer, string system, string type, params object[] args)
        {
            List<object> results;
            return TryInvokeAllPeers(method, discoverer, system, type, out results, args);
        }
        /// <summary>
        /// Identical to TryInvokeAll except that the targets come from GetAllPeerEndpoints for the
        /// category.
        /// </summary>
        public static bool TryInvokeAllPeers(Delegate method, DiscovererBase discoverer, string system, string type, out List<object> result, params object[] args)
        {
            result = new List<object>();
            try
            {
                if (!DoInvokeAll(method, discoverer.GetAllPeerEndpoints(new Category(system, type)), out result, args))
                {
                    // Refresh the endpoint cache
                    discoverer.Refresh();
                    if (!DoInvokeAll(method, discoverer.GetAllPeerEndpoints(new Category(system, type)), out result, args))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /**
        * Try and find and invoke the call on EVERY endpoint
        */
        public static bool TryInvokeAllEverySystem(Delegate method, DiscovererBase discoverer, string type, params object[] args)
        {
            List<object> results;
            return TryInvokeAllEverySystem(method, discoverer, type, out results, args);
        }
        /// <summary>
        /// Targets every endpoint the discoverer knows, taken from GetAllEndpoints with no
        /// category, and uses the same call-all-then-retry-once logic as TryInvokeAll.
        /// </summary>
        public static bool TryInvokeAllEverySystem(Delegate method, DiscovererBase discoverer, string type, out List<object> result, params object[] args)
        {
            result = new List<object>();
            try
            {
                if (!DoInvokeAll(method, discoverer.GetAllEndpoints(), out result, args))
                {
                    // Refresh the endpoint cache
                    discoverer.Refresh();
                    if (!DoInvokeAll(method, discoverer.GetAllEndpoints(), out result, args))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public static List<Tuple<string, bool>> TryInvokeEverySystem(Delegate method, DiscovererBase discoverer, string type, params object[] args)
        {
            List<object> results;
            return TryInvokeEverySystem(method, discoverer, type, out results, args);
        }
        
        /// <summary>
        /// Walks each system from GetAllSystems, calls its preferred endpoint, and records a
        /// (system, success) pair for it. A retry happens when DoInvokePreferred returns false,
        /// meaning no endpoint was found. An exception instead jumps to the catch, is logged, and
        /// ends the loop, so the returned list covers only the systems handled before it. results
        /// gets one entry per recorded system, null when no endpoint was found, so its positions
        /// line up with the returned list.
        /// </summary>
        public static List<Tuple<string, bool>> TryInvokeEverySystem(Delegate method, DiscovererBase discoverer, string type, out List<object> results, params object[] args)
        {
            results = new List<object>();
            var successList = new List<Tuple<string, bool>>();
            try
            {
                var systemList = discoverer.GetAllSystems();
                foreach(var system in systemList)
                {
                    M911LogInformation.Invoke(M911OutputTarget.ALL, M911EventCategory.INTEROPERABILITY, "TryInvokeEverySystem: Try system {0}", system ?? "null");
                    var systemNameAndInvokeSuccess = new Tuple<string, bool>(system, true);
                    object result;
                    if (!DoInvokePreferred(method, discoverer, system, type, out result, args))
                    {
                        // Refresh the endpoint cache
                        discoverer.Refresh();
                        if (!DoInvokePreferred(method, discoverer, system, type, out result, args))
                        {
                            // A system is marked as failed only after the refreshed lookup also
                            // finds no endpoint.
                            systemNameAndInvokeSuccess = new Tuple<string, bool>(system, false);
                        }
                    }
                    M911LogInformation.Invoke(M911OutputTarget.ALL, M911EventCategory.INTEROPERABILITY, "TryInvokeEverySystem: DoInvokePreferred({0}) returned {1}", system, systemNameAndInvokeSuccess.Item2.ToString());
                    successList.Add(systemNameAndInvokeSuccess);
                    results.Add(result);
                }
            }
            catch (Exception e)
            {
                M911LogError.Invoke(M911OutputTarget.ALL, M911EventCategory.INTEROPERABILITY, "TryInvokeEverySystem: Unable to contact all WCF Services for {0}. Calls aborted. {1}", method.Method.Name, e.Message);
            }
            return successList;
        }

        /// <summary>
        /// Copies args into a new list and puts the endpoint at index 0, so the delegate's first
        /// parameter must accept EndpointDiscoveryMetadata. For example, args [a, b] become
        /// [endpoint, a, b]. The caller's array is left unchanged.
        /// </summary>
        private static object[] PrependEndpoint(EndpointDiscoveryMetadata endpoint, IEnumerable<object> args)
        {
            var newArgs = args.ToList();
            newArgs.Insert(0, endpoint);
            return newArgs.ToArray();
        }
    }
}
