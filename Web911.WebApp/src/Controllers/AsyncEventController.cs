/*
 * Serves long-polling event requests: EventAsync records a waiter for the client and session in a
 * shared static table, starts a background wait on EventServer and returns. When the wait's
 * callback fires, it stores the response in AsyncManager.Parameters, and the framework then calls
 * EventCompleted, which wraps the response in a jsonResp and returns it serialized. A newer
 * request for the same client and session cancels the earlier waiter's token. CancelSubscription
 * cancels the current waiter and marks it so that its final response becomes "termination" and its
 * entry is removed. Every access to the table goes through EventManagerLock, because callbacks run
 * on other threads.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

using ValleVex;
using ValleVex.Web;

using Web911.Core.Events;
using Web911.Core.Models;
using Web911.Core.Data;

namespace Web911.WebApp.Controllers
{
    /// <summary>
    /// With session state disabled, ASP.NET does not serialize requests of one session, so a held
    /// long poll does not block that session's other requests.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    [SessionExpire]
    public class AsyncEventController : AsyncController
    {
        /// <summary>
        /// Counts waits started and not yet completed; it is changed only through Interlocked and
        /// read only for debug logging.
        /// </summary>
        private static long threadCount;

        /// <summary>
        /// Per client-and-session record of the current wait: its token source, the event type it
        /// waits for ("cancellation_event" after CancelSubscription), whether its token is already
        /// cancelled and disposed, and when it started.
        /// </summary>
        private class EventManager
        {
            public CancellationTokenSource cancellationTokenSource;
            public string eventType;
            public bool isCancelled;
            public DateTime time;
        }
        /// <summary>
        /// Keyed by clientID concatenated with sessionID; an entry stays until a "termination"
        /// response removes it.
        /// </summary>
        private static Dictionary<string, EventManager> EventManagers;
        // Requests and their callbacks on other threads change EventManagers under this lock.
        private static readonly object EventManagerLock = new object();

        /// <summary>
        /// Controllers are created per request, so the shared table is created lazily here, under
        /// the lock, so that two concurrent first requests cannot both create it.
        /// </summary>
        public AsyncEventController()
        {
            lock (EventManagerLock)
            {
                if (AsyncEventController.EventManagers == null)
                {
                    AsyncEventController.EventManagers = new Dictionary<string, EventManager>();
                }
            }
        }

        /// <summary>
        /// Setting eventType to "cancellation_event" is what lets the wait's callback turn its
        /// "cancellation" response into "termination" and drop the entry. The isCancelled check
        /// skips entries whose token source is already disposed, since calling Cancel on it would
        /// throw. Errors are only logged.
        /// </summary>
        public static void CancelSubscription(string clientID, string sessionID)
        {
            try
            {
                string EMID = clientID + sessionID;
                lock (EventManagerLock)
                {
                    if (AsyncEventController.EventManagers.ContainsKey(EMID))
                    {
                        if (AsyncEventController.EventManagers[EMID].isCancelled == false)
                        {
                            AsyncEventController.EventManagers[EMID].cancellationTokenSource.Cancel();
                            AsyncEventController.EventManagers[EMID].cancellationTokenSource.Dispose();
                            AsyncEventController.EventManagers[EMID].eventType = "cancellation_event";
                            AsyncEventController.EventManagers[EMID].isCancelled = true;
                            Logging.LogDebugMessage("Subscription cancelled for {0} - {1}", clientID, sessionID);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logging.LogDebugMessage("Subscription cancellation error for {0} - {1}: {2}", clientID, sessionID, ex.Message);
            }
        }


        /// <summary>
        /// The wait is bounded by the timeout given to EventServer below rather than by the MVC
        /// async timeout.
        /// </summary>
        [NoAsyncTimeout]
        public void EventAsync(string eventType, string clientID, string sessionID, int reportNum = 0)
        {
            if (string.IsNullOrEmpty(sessionID) || string.IsNullOrEmpty(clientID) || (Singleton<Repository>.Instance.IsClientConnected(clientID) == false))
            {
                // Redirecting without ending the response, then calling CompleteRequest, skips the
                // rest of the pipeline without the thread abort that Response.End causes. No wait
                // is started on this path.
                HttpContext.Response.Redirect("~/Account/Login/true", false);
                HttpContext.ApplicationInstance.CompleteRequest();
                return;
            }


            string EMID = clientID + sessionID;
            CancellationTokenSource myCancellationTokenSource = new CancellationTokenSource();
            lock (EventManagerLock)
            {
                // A live wait for the same key is superseded: its token is cancelled and disposed.
                // Because eventType is then overwritten with the new type, the old waiter's
                // "cancellation" response stays "cancellation", and the entry is kept for the new
                // wait.
                if (AsyncEventController.EventManagers.ContainsKey(EMID))
                {
                    if (AsyncEventController.EventManagers[EMID].isCancelled == false)
                    {
                        AsyncEventController.EventManagers[EMID].cancellationTokenSource.Cancel();
                        AsyncEventController.EventManagers[EMID].cancellationTokenSource.Dispose();
                        AsyncEventController.EventManagers[EMID].isCancelled = true;
                        Logging.LogDebugMessage("CLIENT {0}: Subscription cancelled", clientID);
                    }
                }
                else
                {
                    AsyncEventController.EventManagers.Add(EMID, new EventManager());
                }

                AsyncEventController.EventManagers[EMID].cancellationTokenSource = myCancellationTokenSource;
                AsyncEventController.EventManagers[EMID].eventType = eventType;
                AsyncEventController.EventManagers[EMID].isCancelled = false;
                AsyncEventController.EventManagers[EMID].time = System.DateTime.Now;
            }


            Logging.LogDebugMessage("CLIENT {0}: Thread count inc = {1}", clientID, Interlocked.Increment(ref AsyncEventController.threadCount));

            EventServer eventsServer = new EventServer(Web911.WebApp.MvcApplication.MaxEventSubscriptionTimeout);

            // The operation is counted before the task starts, so the framework waits for the
            // callback's Decrement before it calls EventCompleted.
            AsyncManager.OutstandingOperations.Increment();
            Task.Factory.StartNew(() =>
            {
                eventsServer.WaitForNewEvents(
                    clientID,
                    sessionID,
                    eventType,
                    myCancellationTokenSource.Token,
                    obj =>
                    {
                        var _obj = (Web911.Core.Events.RespComplete)obj;
                        string _resptype = _obj.respType;


                        lock (EventManagerLock)
                        {
                            if (AsyncEventController.EventManagers.ContainsKey(EMID))
                            {
                                // For example, after CancelSubscription the entry holds
                                // "cancellation_event". When this wait then reports
                                // "cancellation", the client gets "termination" and the key is
                                // freed, so a later EventAsync starts with a fresh entry.
                                if ((_resptype == "cancellation") && (AsyncEventController.EventManagers[EMID].eventType == "cancellation_event"))
                                {
                                    _resptype = "termination";
                                    AsyncEventController.EventManagers.Remove(EMID);
                                }
                            }
                        }



                        // These keys match EventCompleted's parameter names, and the framework
                        // binds those parameters from this dictionary.
                        AsyncManager.Parameters["resp"] = _obj.resp;
                        AsyncManager.Parameters["clientID"] = clientID;
                        AsyncManager.Parameters["resptype"] = _resptype;
                        // This must come last: reaching zero triggers EventCompleted, so the
                        // parameters have to be set first.
                        AsyncManager.OutstandingOperations.Decrement();
                    });
            });



            if (eventType == "report_event" && reportNum != 0) //call this only after started waiting for new event
            {

                // The requested report number is recorded before the report is requested. With a
                // reportNum of 0, nothing is requested and the wait runs on its own.
                Singleton<Repository>.Instance.ReportRepositories[clientID].CurrentReportNumber = reportNum;
                Singleton<Repository>.Instance.ClientConnections[clientID].melvanorClient.RequestReport(reportNum, clientID);
            }


            Logging.LogDebugMessage("CLIENT {0}: Started new async worker thread for event: {1}", clientID, eventType);
        }


        public class jsonResp
        {
            public string respType;
            public object respData;
        }
        /// <summary>
        /// The runtime type of resp depends on resptype: a List&lt;AlarmModel&gt; for "alarm", a
        /// ReportItemList for "report", and a string for every other handled type. The serialized
        /// jsonResp is a string passed to Json, so the client receives it as a JSON string value.
        /// An unhandled resptype leaves json empty.
        /// </summary>
        public JsonResult EventCompleted(object resp, string clientID, string resptype)
        {
            string json = "";

            ViewBag.ErrMsg = "";




            // This pairs with the increment in EventAsync.
            Logging.LogDebugMessage("CLIENT {1}: Thread count dec = {0}", Interlocked.Decrement(ref AsyncEventController.threadCount), clientID);

            if (resptype == "alarm")
            {
                List<AlarmModel> items = (List<AlarmModel>)resp;

                jsonResp r = new jsonResp() { respType = "alarm", respData = items };
                json = JsonConvert.SerializeObject(r);
                Logging.LogInfoMessage("CLIENT {2}: Sending {0} alarm{1} to Summary.", items.Count, (items.Count == 1) ? "" : "s", clientID);
            }
            else if (resptype == "report")
            {
                ReportItemList items = (ReportItemList)resp;

                jsonResp r = new jsonResp() { respType = "report", respData = items };
                json = JsonConvert.SerializeObject(r);
                Logging.LogInfoMessage("CLIENT {2}: Sending {0} report{1} (each report may contain one or more items).", items.ReportItems.Count, (items.ReportItems.Count == 1) ? "" : "s", clientID);
            }
            else if (resptype == "error" || resptype == "error_fatal")
            {
                jsonResp r = new jsonResp() { respType = resptype, respData = (string)resp };
                json = JsonConvert.SerializeObject(r);

                ViewBag.ErrMsg = (string)resp;
            }
            else if (resptype == "timeout")
            {
                jsonResp r = new jsonResp() { respType = "timeout", respData = (string)resp };
                json = JsonConvert.SerializeObject(r);

                ViewBag.ErrMsg = (string)resp;
            }
            else if (resptype == "cancellation")
            {
                jsonResp r = new jsonResp() { respType = "cancellation", respData = (string)resp };
                json = JsonConvert.SerializeObject(r);

                ViewBag.ErrMsg = (string)resp;
            }
            else if (resptype == "termination")
            {
                jsonResp r = new jsonResp() { respType = "termination", respData = (string)resp };
                json = JsonConvert.SerializeObject(r);

                ViewBag.ErrMsg = (string)resp;
            }
            else if (resptype == "refresh_request")
            {
                Logging.LogDebugMessage("CLIENT {0}: returning a refreshRequest: {1}", clientID, (string)resp);
                jsonResp r = new jsonResp() { respType = "refresh_request", respData = (string)resp };
                json = JsonConvert.SerializeObject(r);

                ViewBag.ErrMsg = (string)resp;
            }

            return Json(json, JsonRequestBehavior.AllowGet);
        }
    }
}
