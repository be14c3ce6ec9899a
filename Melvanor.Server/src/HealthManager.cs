/*
 * Keeps one HealthResponseManager per requestor address in a dictionary, through one shared
 * instance and one lock. RequestHealth stores the caller's logger, clears any manager already held
 * for that address and registers a new one. HandleHealthRequestResponse passes a response to the
 * manager registered under its address. TerminateRequest aborts, disposes and removes that
 * manager. All three methods hold the same lock, so adding, routing and removing never overlap.
 */
using System.Collections.Generic;
using System.Linq;
using Melvanor.Common;

namespace Melvanor.Server
{
    public class HealthManager
    {
        /// <summary>
        /// Replaced on every RequestHealth call, so the most recent caller's logger is the one used
        /// for all addresses. It stays null until the first RequestHealth, which is why the other
        /// methods check it before logging.
        /// </summary>
        private Melvanor.Common.M911StatusAndDiagnostics M911LogInformation;

        /// <summary>
        /// Built eagerly when the type first loads; the private constructor keeps this the only
        /// instance.
        /// </summary>
        private static readonly HealthManager _instance = new HealthManager();
        private readonly Dictionary<string, HealthResponseManager> _healthRequestors = new Dictionary<string, HealthResponseManager>();
        /// <summary>
        /// Guards both the dictionary and the logger field across all three public methods.
        /// </summary>
        private readonly object _lock = new object();

        public static HealthManager Singleton
        {
            get
            {
                return _instance;
            }
        }

        private HealthManager()
        {
        }

        public void RequestHealth(string address, Melvanor.Common.M911StatusAndDiagnostics logger)
        {
            lock (_lock)
            {
                M911LogInformation = logger;
                // Runs while this lock is already held; C# locks are reentrant, so the nested lock
                // in TerminateRequest does not block. Clearing first keeps the Add below from
                // throwing on a duplicate key: a second request from the same address aborts and
                // disposes the first manager and then registers a fresh one.
                TerminateRequest(address);
                M911LogInformation(M911OutputTarget.File | M911OutputTarget.Display, M911EventCategory.BridgeServices,
                        "Adding health requestor {0} to the list of requestors", address);
                _healthRequestors.Add(address, new HealthResponseManager(address, logger));                    
            }
        }

        public void HandleHealthRequestResponse(string address, string system, healthResponseType responseType, string description)
        {
            lock (_lock)
            {
                // A response for an address with no manager is logged and dropped, not thrown.
                if (!_healthRequestors.ContainsKey(address))
                {
                    if (M911LogInformation != null)
                    {
                        M911LogInformation(M911OutputTarget.File | M911OutputTarget.Display, M911EventCategory.BridgeServices,
                            "Requestor {0} not found in list of requestors, system {1} sent {2}", address, system, description);
                    }
                    return;
                }

                var issuer = _healthRequestors[address];
                if (issuer == null)
                {
                    if (M911LogInformation != null)
                    {
                        M911LogInformation(M911OutputTarget.File | M911OutputTarget.Display, M911EventCategory.BridgeServices,
                                    "HealthResponseManager is null for requestor {0}", address);
                    }
                    return;
                }

                // Still inside the lock, so responses for all addresses are handled one at a time.
                issuer.HandleHealthResponse(system, responseType, description);                
            }
        }

        public bool TerminateRequest(string address)
        {
            lock (_lock)
            {
                if (_healthRequestors.ContainsKey(address))
                {
                    // Aborts and disposes before removal. Here the key is known to exist, so
                    // Remove returns true; an absent address skips this block and returns false.
                    _healthRequestors[address].Abort();
                    _healthRequestors[address].Dispose();
                    if (M911LogInformation != null)
                    {
                        M911LogInformation(M911OutputTarget.File | M911OutputTarget.Display, M911EventCategory.BridgeServices,
                        "Removing health requestor {0} from the list of requestors", address);                        
                    }
                    return _healthRequestors.Remove(address);
                }
            }

            return false;
        }

    }
}
