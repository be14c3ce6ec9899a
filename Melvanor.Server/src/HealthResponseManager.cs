/*
 * Collects health replies from the bridge systems found for one client address and sends one
 * summarized health message back to that mobile client. The constructor sends the request to each
 * system and keeps a null slot for every system still owing an answer. HandleHealthResponse fills
 * those slots; once none is null, the summary goes out and the health manager is told to drop the
 * request. If replies are still missing after 120 seconds, a one-shot timer sends the summary with
 * each missing system reported as an error. A single lock guards the reply table, and the ended
 * flag turns later replies and ticks into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using Melvanor.Common;
using Melvanor.Server.SasamatBridge;
using TELTATRA.BusinessCore.Helpers;
using System.ServiceModel.Discovery;
using M9NDMessages.DataStructures;
using M9ClientMessages.ServerMessageHandlers;

namespace Melvanor.Server
{
    internal class HealthResponseManager : IDisposable
    {
        /// <summary>
        /// Keyed by system name; a null value marks a system that was asked and has not answered,
        /// and AllReceived compares the non-null values with the key count.
        /// </summary>
        private readonly Dictionary<string, HealthResponse> _responses;
        private System.Timers.Timer _timeoutTimer;
        private readonly object _lock;
        /// <summary>
        /// Volatile because Abort sets it without taking the lock; once true, replies and timer
        /// ticks return without sending.
        /// </summary>
        private volatile bool _ended;
        /// <summary>
        /// Logging delegate taking a target, a category, a format string and its arguments; every
        /// call site checks it for null, so a null logger just turns logging off.
        /// </summary>
        private M911StatusAndDiagnostics M911LogInformation;

        /// <summary>
        /// Client address: passed to each system's RequestHealth, used as the reply destination and
        /// given to HealthManager.TerminateRequest.
        /// </summary>
        private string Address { get; set; }

        #region Constructors

        public HealthResponseManager(string address, M911StatusAndDiagnostics logger)
        {
            _responses = new Dictionary<string, HealthResponse>();
            _timeoutTimer = new System.Timers.Timer(TimeSpan.FromSeconds(120).TotalMilliseconds);
            _lock = new Object();

            // Construction runs under the lock, so a HandleHealthResponse call on another thread
            // waits until the table is filled and the timer is wired up.
            lock(_lock)
            {
                this.M911LogInformation = logger;

                Address = address;
                MakeRequest();
                // One-shot timer, so TimedOut runs at most once per start; it starts only after
                // the table exists, so a tick never sees a half-built table.
                _timeoutTimer.AutoReset = false;
                _timeoutTimer.Elapsed += TimedOut;
                // With no system left to answer (none found or none reached) the reply goes at once.
                if(AllReceived)
                {
                    _ended = true;
                    SendResponseToClient();
                }
                else
                    _timeoutTimer.Start();
            }
        }

        #endregion Constructors

        #region Public Methods

        public void HandleHealthResponse(string system, healthResponseType responseType, string description)
        {
            if(M911LogInformation != null)
                M911LogInformation(
                    M911OutputTarget.File,
                    M911EventCategory.Advanced,
                    "HandleHealthResponse for system {0}",
                    system);

            lock(_lock)
            {
                if(_ended)
                    return;

                // Overwrites the waiting null slot; a name not returned during MakeRequest is
                // added as a new non-null entry and so does not hold AllReceived back.
                _responses[system] = new HealthResponse(system, false)
                {
                    Description = description,
                    ResponseType = responseType
                };

                if(AllReceived)
                {
                    if(M911LogInformation != null)
                        M911LogInformation(M911OutputTarget.File,
                            M911EventCategory.Advanced,
                            "All health responses received");

                    // Stops the pending timeout before the summary is sent.
                    _timeoutTimer.Stop();
                    SendResponseToClient();
                    HealthManager.Singleton.TerminateRequest(Address);
                }
                else
                {
                    if(M911LogInformation != null)
                        M911LogInformation(M911OutputTarget.File,
                            M911EventCategory.Advanced,
                            "Not all health responses received yet");
                }
            }
        }

        public void Abort()
        {
            // Written without the lock; the volatile flag lets a later reply or timer tick see it
            // and return. Nothing is sent to the client.
            _ended = true;
            _timeoutTimer.Stop();
        }
        #endregion

        #region Private Methods

        private void MakeRequest()
        {
            if(M911LogInformation != null)
                M911LogInformation(M911OutputTarget.File, M911EventCategory.Advanced, "MakeRequest:");

            Action<EndpointDiscoveryMetadata, string> requestHealth = SasamatBridgeClientHelper.RequestHealth;

            if(M911LogInformation != null)
                M911LogInformation(M911OutputTarget.File,
                    M911EventCategory.Advanced,
                    "MakeRequest: Delegate initialized");

            // Each tuple holds a system name and a flag from invoking RequestHealth on that
            // system.
            List<Tuple<string, bool>> responses = 
                Invoker.TryInvokeEverySystem(
                requestHealth,
                SasamatBridgeDiscoverer.Singleton,
                M9BridgeCommunications.BRIDGE_TYPE,
                Address);

            if(M911LogInformation != null)
                M911LogInformation(M911OutputTarget.File,
                    M911EventCategory.Advanced,
                    "MakeRequest: After TryInvokeEverySystem");
            
            foreach(Tuple<string, bool> kvp in responses)
            {
                if(M911LogInformation != null)
                    M911LogInformation(M911OutputTarget.File,
                        M911EventCategory.Advanced,
                        "MakeRequest: Result for RequestHealth from system {0} = {1}",
                        kvp.Item1,
                        (!kvp.Item2).ToString());

                // When the flag is false, an entry is stored at once, so that system already
                // counts as answered; when it is true, a null slot waits for the reply. Add throws
                // if the same name appears twice.
                _responses.Add(kvp.Item1, !kvp.Item2 ? new HealthResponse(kvp.Item1, !kvp.Item2) : null);
                if(M911LogInformation != null)
                    M911LogInformation(M911OutputTarget.File,
                        M911EventCategory.Advanced,
                        "MakeRequest: Added response for system {0}",
                        kvp.Item1);
            }
        }

        private void TimedOut(Object sender, ElapsedEventArgs e)
        {
            lock(_lock)
            {
                // A tick queued before the request ended or was replaced does nothing.
                if(_ended)
                    return;
                _ended = true;

                if(M911LogInformation != null)
                    M911LogInformation(M911OutputTarget.File,
                    M911EventCategory.Advanced,
                        "Health responses timed out");

                // Passing true keeps the waiting systems in the text and forces the overall type
                // to Error.
                SendResponseToClient(true);
            }

            // Outside this request's lock: the health manager takes its own lock first and then
            // this one when a reply arrives, so holding both here the other way round deadlocks.
            HealthManager.Singleton.TerminateRequest(Address);
        }

        private void SendResponseToClient(bool noResponseIsError = false)
        {
            // Send health response to mobile client

            healthResponse hr = new healthResponse(GetWorstResponseType(noResponseIsError), BuildResponseDescription(noResponseIsError));
            // The reply is serialized to JSON and posted to the client's /sendhealthresponse path.
            string json = SasamatService.GetJson(hr, typeof(healthResponse));

            ValleVex.Singleton<M9ClientCommunications>.Instance.SendResponseToMobileClient(Address, "/sendhealthresponse", json, null, false);
        }

        private string BuildResponseDescription(bool noResponseIsError)
        {
            StringBuilder sb = new StringBuilder();

            // Without a timeout, null slots are skipped; on timeout they are kept and get the
            // fixed error text. For example, if A replied "fine" and B stayed silent until the
            // timeout, the text is "A: fine\nB:  Error requesting…", with a double space after B's
            // colon.
            foreach (KeyValuePair<string, HealthResponse> kvp in _responses.Where(o => noResponseIsError || o.Value != null))
            {
                sb.Append(kvp.Key);
                sb.Append(": ");
                if (kvp.Value != null)
                {
                    sb.Append(kvp.Value.Description);
                    sb.Append("\n");
                }
                else
                {
                    sb.Append(" Error requesting health status. System did not respond in a timely manner.");
                    sb.Append("\n");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Ranks Error above Standby above OK and returns the worst type among the included
        /// entries, or OK if none is included.
        /// </summary>
        private healthResponseType GetWorstResponseType(bool noResponseIsError)
        {
            healthResponseType worst = healthResponseType.OK;

            foreach (KeyValuePair<string, HealthResponse> kvp in _responses.Where(o => noResponseIsError || o.Value != null))
            {
                // For example, the types Standby, OK, Error give Standby, then no change, then
                // Error, which ends the loop. Any type other than these three leaves worst
                // unchanged.
                if (kvp.Value == null || kvp.Value.ResponseType == healthResponseType.Error)
                {
                    // If any system sends back an error or no response, send back that the system isn't OK
                    worst = healthResponseType.Error;
                    break;
                }
                else if (kvp.Value.ResponseType == healthResponseType.Standby)
                {
                    if (worst == healthResponseType.OK)
                    {
                        // If we previously got an "OK", send back Standby if this system returned Standby
                        worst = healthResponseType.Standby;
                    }
                    // Else do nothing. Error is worst, and we already sent Error or Standby has already been set
                }
            }

            return worst;
        }

        private bool AllReceived
        {
            // Also true when there are no entries at all.
            get { return _responses.Values.Count(o => o != null) == _responses.Count; }
        }

        #endregion

        #region Finalizer

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The timer is set to null after disposal, so a second Dispose call does nothing.
            if(disposing && _timeoutTimer != null)
            {
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }
        }
        #endregion Finalizer
    }
}
