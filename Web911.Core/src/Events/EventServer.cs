using System;
using System.Collections.Generic;
using System.Threading;
using ValleVex;
using Web911.Core.Data;
using Web911.Core.Models;

namespace Web911.Core.Events
{
    /// <summary>
    /// Long-poll subscriptions of the pages: waits for what is new for one client and completes
    /// the callback once with a RespComplete.
    /// </summary>
    public class EventServer
    {
        public const string ALARM_EVENT = "alarm_event";
        public const string REPORT_EVENT = "report_event";

        private readonly int m_timeout;

        /// <param name="timeout">How long a subscription waits, in seconds.</param>
        public EventServer(int timeout)
        {
            m_timeout = timeout;
        }

        /// <summary>
        /// For alarm_event the new alarms (List of AlarmModel), for report_event the new items of
        /// the client's current report (ReportItemList); errors, a lost channel and refresh
        /// requests complete either kind with their message. "timeout" after the timeout,
        /// "cancellation" when the token is cancelled.
        /// </summary>
        public void WaitForNewEvents(string clientID, string sessionID, string eventType, CancellationToken cancellationToken, Action<object> callback)
        {
            Repository repository = Singleton<Repository>.Instance;
            var done = new ManualResetEventSlim(false);
            RespComplete result = null;
            Action<object, string> complete = (resp, respType) =>
            {
                if (Interlocked.CompareExchange(ref result, new RespComplete { resp = resp, respType = respType }, null) == null)
                {
                    done.Set();
                }
            };
            Func<bool> completeWithNew = () =>
            {
                object newItems = (eventType == REPORT_EVENT) ? (object)GetNewReportItems(repository, clientID) : GetNewAlarms(repository, clientID);
                if (newItems != null)
                {
                    complete(newItems, (eventType == REPORT_EVENT) ? MelvanorClient.REPORT_RESPONSE : MelvanorClient.ALARM_RESPONSE);
                }
                return newItems != null;
            };

            ClientConnection connection;
            if (!repository.ClientConnections.TryGetValue(clientID, out connection))
            {
                callback(new RespComplete { resp = "Not connected to Mobile-911.", respType = MelvanorClient.ERROR_RESPONSE_FATAL });
                return;
            }
            connection.melvanorClient.StartSecureClientAsync(clientID, sessionID, (obj, cid, callbackType) =>
            {
                // The callback stays with the client after this wait has completed; news arriving
                // then is left marked new for the next wait.
                if (done.IsSet)
                {
                    return;
                }
                if (callbackType == MelvanorClient.ALARM_RESPONSE || callbackType == MelvanorClient.REPORT_RESPONSE)
                {
                    completeWithNew();
                }
                else
                {
                    complete(obj, callbackType);
                }
            });

            if (!completeWithNew())
            {
                WaitHandle.WaitAny(new[] { done.WaitHandle, cancellationToken.WaitHandle }, TimeSpan.FromSeconds(m_timeout));
                if (cancellationToken.IsCancellationRequested)
                {
                    complete("Subscription cancelled.", MelvanorClient.CANCELLATION_RESPONSE);
                }
                complete("No new events.", MelvanorClient.TIMEOUT_RESPONSE);
            }
            callback(result);
        }

        private static List<AlarmModel> GetNewAlarms(Repository repository, string clientID)
        {
            AlarmRepository alarms;
            if (!repository.AlarmRepositories.TryGetValue(clientID, out alarms))
            {
                return null;
            }
            List<AlarmModel> newAlarms = alarms.GetNewAlarms();
            return newAlarms.Count > 0 ? newAlarms : null;
        }

        private static ReportItemList GetNewReportItems(Repository repository, string clientID)
        {
            ReportRepository reports;
            if (!repository.ReportRepositories.TryGetValue(clientID, out reports))
            {
                return null;
            }
            List<ReportItem> items = reports.GetNewReports(reports.CurrentReportNumber);
            return items != null ? new ReportItemList { ReportNumber = reports.CurrentReportNumber, ReportItems = items } : null;
        }
    }
}
