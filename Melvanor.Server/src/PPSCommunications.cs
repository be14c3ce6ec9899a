/*
 * Sends push notifications and configuration requests over HTTP or HTTPS, with a client
 * certificate, to the push proxy servers listed in M9ServerConfiguration.PushProxyServers, and
 * handles proxy failures. A push goes from SendPushNotifcationToPPS through
 * sendPushNotifcationToPPS and makeHttpWebRequest to the current server. When building or sending
 * fails, failOver moves to the next server, queues the push per device and, for an ordinary push
 * when no fail-over is running, arms a repeating timer. While fail-over is in progress new pushes
 * are only queued. Each timer tick resends the queue through resendQueuedPushes until it empties;
 * that stops the timer and re-reads the timeouts with SendConfigurationRequestToPPS. The fail-over
 * state, queue, timer and loggers are static, shared by all instances under one static lock, and
 * set up by the constructor before any other member uses them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;
using Melvanor.Common;
using Melvanor.Common.SQLite;
using ValleVex;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Melvanor.Server
{
    class PPSCommunications
    {
        /// <summary>
        /// Logging delegates bound to the diagnostics object given to the constructor; being
        /// static, each new instance rebinds them for every instance and for the static members.
        /// </summary>
        private static M911StatusAndDiagnostics M911LogInformation = null;
        private static M911StatusAndDiagnostics M911LogWarning = null;
        private static M911StatusAndDiagnostics M911LogError = null;
        private static M9SQLiteInterface m_m9SQLiteInterface = null;
        private static M9StatusAndDiagnostics m_m9StatusAndDiagnostics = null;
        /// <summary>
        /// Stays null unless a constructor runs with at least one push proxy server configured; the
        /// push, queue and configuration members all dereference it.
        /// </summary>
        private static PushProxyFailover m_pushProxyFailover = null;
        /// <summary>
        /// Replaced each time failOver arms fail-over and disposed by resendQueuedPushes once the
        /// queue is empty; its callback runs on a thread-pool thread.
        /// </summary>
        private static Timer m_tmrFailOverTimer;
        private Action<string> m_pushCallback;
        private X509Certificate2 m_clientCertificate;
        /// <summary>
        /// Volatile because the timer callback reads it without taking the lock; it is false while
        /// a resend pass runs, so a tick arriving then skips the pass instead of waiting behind it.
        /// </summary>
        private volatile bool m_allowResend = true;

        /// <summary>
        /// One entry per device code, since enqueuePush updates an existing entry instead of adding
        /// a second; resendQueuedPushes resends these entries.
        /// </summary>
        public class queuedPush
        {
            public string queuedSendAddress;
            public string queuedSendMessage;
            /// <summary>
            /// Number of event rows stored for the device when it was last queued;
            /// resendQueuedPushes sends it as the badge.
            /// </summary>
            public int queuedSendCount;
            /// <summary>
            /// Set when the proxy answers a resend (delivered or refused with a 400). Sent items
            /// are removed after the resend pass and not during the loop.
            /// </summary>
            public bool queuedPushSent;
        }

        private class PushProxyFailover
        {
            /// <summary>
            /// Index into M9ServerConfiguration.PushProxyServers of the server that every request
            /// goes to; failOver advances it cyclically.
            /// </summary>
            public int currentPushProxyIndex;
            /// <summary>
            /// Server at which the current rotation began; failOver compares the advanced index
            /// with it to see whether the rotation has come back round, and resendQueuedPushes
            /// resets it to the server in use.
            /// </summary>
            public int firstPushProxyIndex;
            /// <summary>
            /// While true, SendPushNotifcationToPPS queues new pushes instead of sending them.
            /// </summary>
            public bool failOverInProgress;
            public List<queuedPush> queuedPushes;
        }

        public PPSCommunications(M9SQLiteInterface m9SQLiteInterface, M9StatusAndDiagnostics m9StatusAndDiagnostics, Action<string> pushCallback)
        {
            // The database and diagnostics go into static fields, so the most recently constructed
            // instance's objects serve all instances.
            m_m9SQLiteInterface = m9SQLiteInterface;
            m_m9StatusAndDiagnostics = m9StatusAndDiagnostics;
            M911LogInformation = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
            M911LogWarning = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogWarning);
            M911LogError = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogError);

            m_pushCallback = pushCallback;

            // Fail-over state is created only when at least one server is configured; otherwise
            // m_pushProxyFailover keeps its previous value and only an error is logged.
            if (M9ServerConfiguration.PushProxyServers.Count > 0)
            {
                m_pushProxyFailover = new PushProxyFailover {    currentPushProxyIndex = 0,
                                                                 firstPushProxyIndex = 0, 
                                                                 failOverInProgress = false,
                                                                 queuedPushes = new List<queuedPush>() };
            }
            else
            {
                M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER, "NO Push Proxy Servers configured!");
            }

            // Loaded once and attached to every request this instance builds; null when loading
            // failed.
            m_clientCertificate = getClientCert();
        }

        /// <summary>
        /// Loads the certificate file named in configuration, resolved against the application's
        /// base directory, using the ClientProfile value as its password; any failure is logged to
        /// console, log and event log, and null is returned.
        /// </summary>
        private X509Certificate2 getClientCert()
        {
            X509Certificate2 clientCertificate = null;

            try
            {
                string certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, 
                                               M9ServerConfiguration.SSLClientCertificate);

                string clientProfile = M9ServerConfiguration.ClientProfile;

                // The password overload used here takes a SecureString, so the configured string
                // is copied into one character by character.
                var ss = new SecureString();
                foreach (var c in clientProfile)
                    ss.AppendChar(c);

                clientCertificate = new X509Certificate2(certPath, ss);
            }
            catch (Exception ex)
            {
                M911LogError(M911OutputTarget.CONSOLE_LOG_AND_EVENTLOG, M911EventCategory.M911_SERVER, 
                             "Exception creating client certificate Push Proxy. " +
                             " Close application and verify certificate: Exception {0}", ex.Message );

                clientCertificate = null;
            }

            return clientCertificate;
        }

        /// <summary>
        /// Prints each queued device code with its badge count in cyan, then resets the console
        /// colour to gray.
        /// </summary>
        public static void ShowQueuedPushInfo()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;

            Console.WriteLine("Queued Push Notifications");

            if (m_pushProxyFailover.queuedPushes.Count > 0)
            {
                foreach (var item in m_pushProxyFailover.queuedPushes)
                {
                    string message = string.Format("  {0},  Count: {1}", item.queuedSendAddress, item.queuedSendCount);
                    Console.WriteLine(message);
                }
            }
            else
            {
                Console.WriteLine("There are no queued Push Notifications.");
            }

            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Removes a device's queued entry. enqueuePush keeps at most one entry per code, so
        /// stopping at the first match removes the device completely. The lock keeps this removal
        /// from running while resendQueuedPushes iterates the same list, which would make its
        /// foreach throw.
        /// </summary>
        public void RemoveDeviceFromQueuedPushes(string MelvanorCode)
        {
            lock (_lock)
            {
                queuedPush removedItem = null;

                foreach (var item in m_pushProxyFailover.queuedPushes)
                {
                    if (item.queuedSendAddress == MelvanorCode)
                    {
                        removedItem = item;
                        break;
                    }
                }

                if (removedItem != null)
                {
                    m_pushProxyFailover.queuedPushes.Remove(removedItem);
                }
            }
        }

        /// <summary>
        /// Sends a GET to /ppsconfiguration on the current server and, from a readable response,
        /// stores the failover retry period and burst aggregation period in M9ServerConfiguration.
        /// It never fails over: if the request throws, the error is logged, response stays null,
        /// and the configuration keeps its previous values.
        /// </summary>
        public void SendConfigurationRequestToPPS()
        {
            HttpWebRequest request = null;
            string uri = "unknown";
            HttpWebResponse response = null;

            try
            {
                uri = string.Format("{2}://{0}:{1}/ppsconfiguration", 
                                    M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsIPAddress,
                                    M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsPort,
                                    M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsUseSSL ? "https":"http");
                request = (HttpWebRequest) WebRequest.Create(uri);
                request.Credentials = CredentialCache.DefaultCredentials;
                request.ClientCertificates.Add(m_clientCertificate);
                request.Method = "GET";
                request.KeepAlive = true;

                response = (HttpWebResponse) request.GetResponse();

                if (response.StatusDescription.Equals(M9PushNotification.Description("500")))
                {
                    M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER, 
                                 "Error with configuration request: unknown problem with push proxy service.");
                    return;
                }
            }
            catch (Exception ex)
            {
                // An error status's response holds one of the proxy's few connections until closed.
                (ex as WebException)?.Response?.Close();
                M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER, 
                             "Exception creating HttpWebRequest for Push Proxy client: uri: {0}, Exception {1}", uri, ex.Message);
            }
            finally
            {
                try
                {
                    // The body is read in the finally block; response is non-null only when
                    // GetResponse returned, and a failure while reading or parsing is logged
                    // separately below.
                    if (response != null)
                    {
                        Stream resultStream = response.GetResponseStream();

                        StreamReader reader = new StreamReader(resultStream);

                        char[] charBuffer = new char[1024];

                        StringBuilder resultStringBuilder = new StringBuilder();

                        // Reads the body in 1024-character chunks until Read returns 0 at the end
                        // of the stream.
                        int charBufferLength = reader.Read(charBuffer, 0, 1024);

                        while (charBufferLength > 0)
                        {
                            string partialResult = new string(charBuffer, 0, charBufferLength);

                            resultStringBuilder.Append(partialResult);
                            charBufferLength = reader.Read(charBuffer, 0, 1024);
                        }

                        resultStream.Close();
                        reader.Close();
                        response.Close();

                        PPSConfigurationData PPSConfiguration = Json.DeserializeJson<PPSConfigurationData>(resultStringBuilder.ToString());

                        // FailoverRetryPeriod is held in seconds; failOver multiplies it by 1000
                        // for the timer.
                        M9ServerConfiguration.FailoverRetryPeriod = PPSConfiguration.failoverRetryPeriod;
                        M9ServerConfiguration.BurstAggregationPeriod = PPSConfiguration.burstAggregationPeriod;

                        M911LogInformation(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER,
                                           "SendConfigurationRequestToPPS: Retrieved timeouts:  Failover Retry Period = {0},  Burst Aggregation Period = {1}",
                                           M9ServerConfiguration.FailoverRetryPeriod, M9ServerConfiguration.BurstAggregationPeriod);
                    }
                }
                catch (Exception ex)
                {
                    M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER, 
                                 "Exception reading configuration response from Push Proxy, Exception {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Public entry for one push. Everything runs under the shared lock, so pushes, fail-over
        /// and resend passes happen one at a time. Monitor locks are re-entrant, so the nested
        /// locks that failOver and enqueuePush take on the same thread do not block.
        /// </summary>
        public void SendPushNotifcationToPPS(string MelvanorCode, int pnBadge, string pnMessage, string pnSound, string pnPlatform, 
                                             string deviceToken, bool isPushRetry = false)
        {
            bool doRetry;

            lock (_lock)
            {
                // During fail-over nothing is sent: a non-retry push is queued for the next resend
                // pass, and a retry is only logged.
                if (m_pushProxyFailover.failOverInProgress)
                {
                    if (!isPushRetry)
                    {
                        enqueuePush(MelvanorCode, pnMessage);
                    }

                    M911LogWarning(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER, "SendPushNotifcationToPPS: Fail-over in progress: Melvanor Code {0}", MelvanorCode);
                }
                else
                {
                    doRetry = false;

                    // Sends again for as long as sendPushNotifcationToPPS returns true, each time
                    // to the server that failOver has just selected. A delivered or answered push
                    // ends the loop. So does a failure that arms the fail-over timer and queues
                    // the push.
                    do
                    {
                        M911LogInformation(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER,
                                           "SendPushNotifcationToPPS: Sending to PPS at {2}:{3}.  Badge {0}, Melvanor Code {1}",
                                           pnBadge, MelvanorCode,
                                           M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsIPAddress,
                                           M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsPort);

                        doRetry = sendPushNotifcationToPPS(MelvanorCode, pnBadge, pnMessage, pnSound, pnPlatform, deviceToken, isPushRetry);

                    } while (doRetry);
                }
            }
        }

        /// <summary>
        /// Sends one push to the current server. If building or sending fails, it returns
        /// failOver's decision; after any answer from the proxy it returns false. A true result
        /// tells the caller to send again to the newly selected server.
        /// </summary>
        private bool sendPushNotifcationToPPS(string MelvanorCode, int pnBadge, string pnMessage, string pnSound, string pnPlatform, 
                                              string deviceToken, bool isPushRetry)
        {
            HttpWebRequest request = makeHttpWebRequest(MelvanorCode, pnBadge, pnMessage, pnSound, pnPlatform, deviceToken);

            if (request == null)
            {
                // makeHttpWebRequest returns null when it could not build the request or write its
                // body, for example when the connection fails; this counts as a proxy failure.
                return failOver(MelvanorCode, pnMessage, isPushRetry);
            }

            HttpWebResponse response = null;

            try
            {
                response = (HttpWebResponse)request.GetResponse();

                // A 400 is logged with the full request data. The proxy refuses the same data
                // again, so the push is not resent: it counts as answered, like a delivered one.
                if (response.StatusDescription.Equals(M9PushNotification.Description("400")))
                {
                    M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER,
                                 "Error with push request. Possible problem with request data: \nMelvanor Code = {0}\nBadge = {1}\nAlarm Message = {2}\nSound = {3}\nPlatform = {4}\nDevice Token = {5}\n",
                                 MelvanorCode, pnBadge, pnMessage, pnSound, pnPlatform, deviceToken);
                }

                // Marks the queued entry for this device as answered (delivered or refused). The
                // mark lets the resend pass drop the entry.
                foreach (var item in m_pushProxyFailover.queuedPushes)
                {
                    if (item.queuedSendAddress == MelvanorCode)
                    {
                        item.queuedPushSent = true;
                        break;
                    }
                }
            }

            catch (Exception ex)
            {
                // An error status's response holds one of the proxy's few connections until closed.
                (ex as WebException)?.Response?.Close();
                // When GetResponse itself threw, response is still null, so the finally block
                // below has nothing to read on this path.
                M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER,
                             "Exception from Push Proxy {0} for {1}, Exception {2}",
                             request.Host, MelvanorCode, ex.Message);

                // failOver advances the server and, for a non-retry push, queues it; its result
                // tells the caller whether to send again now.
                return failOver(MelvanorCode, pnMessage, isPushRetry);
            }

            finally
            {
                try
                {
                    if (response != null)
                    {
                        Stream resultStream = response.GetResponseStream();
    
                        StreamReader reader = new StreamReader(resultStream);
    
                        char[] charBuffer = new char[1024];
    
                        StringBuilder resultStringBuilder = new StringBuilder();
    
                        int charBufferLength = reader.Read(charBuffer, 0, 1024);
    
                        while (charBufferLength > 0)
                        {
                            string partialResult = new string(charBuffer, 0, charBufferLength);
    
                            resultStringBuilder.Append(partialResult);
                            charBufferLength = reader.Read(charBuffer, 0, 1024);
                        }
    
                        // The body is only logged, under the trace category; the outcome was
                        // decided above.
                        M911LogInformation(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_LOG_TRACE,
                                           "SendPushNotifcationToPPS: PPS response: {0}", resultStringBuilder);
    
                        resultStream.Close();
                        reader.Close();
                        response.Close();
                    }
                }
                    
                catch (Exception ex)
                {
                    M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER,
                                 "Exception reading response from Push Proxy {0} for {1}, Exception {2}",
                                 request.Host, MelvanorCode, ex.Message);
                }
            }

            // Reached after any answered request, including a 400, so callers stop retrying.
            return false;
        }

        /// <summary>
        /// Builds a POST to /pushrequest on the current server with the push serialized as JSON,
        /// and writes the body. Writing the body opens the connection, so connection failures show
        /// up here: they are logged, and null is returned.
        /// </summary>
        private HttpWebRequest makeHttpWebRequest(string MelvanorCode, int pnBadge, string pnMessage, string pnSound, string pnPlatform, string deviceToken)
        {
            HttpWebRequest request = null;
            string uri = "unknown";

            try
            {
                uri = string.Format("{2}://{0}:{1}/pushrequest",
                                    M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsIPAddress,
                                    M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsPort,
                                    M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsUseSSL ? "https":"http");
                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Credentials = CredentialCache.DefaultCredentials;
                request.ClientCertificates.Add(m_clientCertificate);
                request.Method = "POST";
                request.ContentType = M9PushNotification.CONTENT_TYPE_JSON;
                request.KeepAlive = true;

                PushRequest pushRequest = new PushRequest();

                pushRequest.pnMelvanorCode = MelvanorCode;
                pushRequest.pnBadge = pnBadge;
                pushRequest.pnMessage = pnMessage;
                pushRequest.pnSound = pnSound;
                pushRequest.pnPlatform = pnPlatform;
                pushRequest.pnDeviceToken = deviceToken;

                String json = Json.SerializeJson(pushRequest, typeof(PushRequest));

                UTF8Encoding encoding = new UTF8Encoding();

                byte[] byteArray = encoding.GetBytes(json);


                // ContentLength must be the UTF-8 byte count, not the string length: a message
                // containing "é" is one character but two bytes.
                request.ContentLength = byteArray.Length;

                using (Stream dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                }

                return request;
            }

            catch (Exception ex)
            {
                M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER,
                             "Exception creating HttpWebRequest for Push Proxy client: uri: {0}, Exception {1}",
                             uri, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Static, so every instance and the static members share one lock over queuedPushes and
        /// the fail-over fields.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Moves to the next configured server and tells the caller whether to send again at once.
        /// It returns false when no server is configured or when it arms the fail-over timer; in
        /// every other case it returns true.
        /// </summary>
        private bool failOver(string address, string pnMessage, bool isPushRetry)
        {
            lock (_lock)
            {
                bool doRetry = true;

                // With no servers there is nothing to fail over to, and the push is not queued.
                if (M9ServerConfiguration.PushProxyServers.Count == 0)
                {
                    M911LogError(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER, 
                             "NO Push Proxy Servers configured!");
                    return false;
                }

                M911LogError(M911OutputTarget.CONSOLE_LOG_AND_EVENTLOG, M911EventCategory.M911_SERVER, 
                             "CONNECT to Push Proxy Failed for {0}:{1}. Fail over to alternate Push Proxy server",
                             M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsIPAddress,
                             M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsPort);

                // Cyclic advance: with three servers the index goes 0 to 1, 1 to 2, and 2 back to
                // 0; with one server it stays 0.
                m_pushProxyFailover.currentPushProxyIndex = (m_pushProxyFailover.currentPushProxyIndex != M9ServerConfiguration.PushProxyServers.Count - 1) ?
                                                             m_pushProxyFailover.currentPushProxyIndex + 1 :
                                                             0;

                // False only when more than one server is configured and the rotation has come
                // back to the server where it began; a single server always counts as an
                // alternate.
                if (m_pushProxyFailover.currentPushProxyIndex != m_pushProxyFailover.firstPushProxyIndex ||
                    M9ServerConfiguration.PushProxyServers.Count == 1)
                {
                    M911LogWarning(M911OutputTarget.CONSOLE_LOG_AND_EVENTLOG, M911EventCategory.M911_SERVER,
                                   "Failing over to alternate Push Proxy server at: {0}:{1}", 
                                   M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsIPAddress, 
                                   M9ServerConfiguration.PushProxyServers[m_pushProxyFailover.currentPushProxyIndex].ppsPort);

                    // Only an ordinary push arms the timer, and only when no fail-over is running,
                    // so one timer serves the whole fail-over; that push then waits in the queue
                    // instead of being retried now.
                    if (!m_pushProxyFailover.failOverInProgress && !isPushRetry)
                    {
                        M911LogWarning(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER, 
                                       "############## DEBUG Setting fail-over timer: Timeout period: {0}ms ##############",
                                       M9ServerConfiguration.FailoverRetryPeriod * 1000);

                        // Due time and period are both the retry period: with a
                        // FailoverRetryPeriod of 30, the first resend comes after 30000 ms and
                        // further ones every 30000 ms, until resendQueuedPushes disposes the
                        // timer.
                        m_tmrFailOverTimer = new Timer(tmrFailOverTimer_Elapsed, null,
                                                       M9ServerConfiguration.FailoverRetryPeriod * 1000,     // timeout is represented in milliseconds
                                                       M9ServerConfiguration.FailoverRetryPeriod * 1000);

                        // Lets the first tick run a resend pass.
                        m_allowResend = true;
                        m_pushProxyFailover.failOverInProgress = true;
                        doRetry = false;
                    }
                }

                // Resend retries come from resendQueuedPushes while it is iterating queuedPushes,
                // so adding to the list there would make its foreach throw; their entries are
                // already in the queue.
                if (!isPushRetry)
                {
                    enqueuePush(address, pnMessage);
                }
                return doRetry;
            }
        }

        /// <summary>
        /// Keeps one queue entry per device code: an existing entry is updated in place, so only
        /// the latest message is kept, and its count is refreshed from the device's stored event
        /// rows. For example, if a device's push fails twice and it has three stored events at the
        /// second failure, it ends up with one entry: count 3, second message.
        /// </summary>
        private void enqueuePush(string address, string pnMessage)
        {
            lock (_lock)
            {
                List<EventData> eventDataArray = m_m9SQLiteInterface.GetEventData(address);

                bool addNewItem = true;
                foreach (var item in m_pushProxyFailover.queuedPushes)
                {
                    if (item.queuedSendAddress == address)
                    {
                        item.queuedSendCount = eventDataArray.Count;
                        item.queuedSendMessage = pnMessage;
                        addNewItem = false;
                        break;
                    }
                }

                if (addNewItem)
                {
                    m_pushProxyFailover.queuedPushes.Add(new queuedPush
                                                         {
                                                          queuedSendAddress = address,
                                                          queuedSendMessage = pnMessage,
                                                          queuedSendCount = eventDataArray.Count,
                                                          queuedPushSent = false
                                                         });
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and skips the pass while m_allowResend is false, which
        /// resendQueuedPushes sets for the length of its pass.
        /// </summary>
        private void tmrFailOverTimer_Elapsed(Object stateInfo)
        {
            if (m_allowResend)
            {
                resendQueuedPushes();
            }
        }

        /// <summary>
        /// One resend pass. Each entry is sent with its stored count as the badge, and with the
        /// device's current sound, type and token read from the database.
        /// </summary>
        private void resendQueuedPushes()
        {
            lock (_lock)
            {
                M911LogInformation(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER, 
                               "Fail-over timer elapsed: Resend queued pushes -- {0}", m_pushProxyFailover.queuedPushes.Count);

                m_allowResend = false;
                // Set under the lock, as failOver reads it.
                m_pushProxyFailover.firstPushProxyIndex = m_pushProxyFailover.currentPushProxyIndex;

                foreach (var item in m_pushProxyFailover.queuedPushes)
                {
                    deviceInfo di = m_m9SQLiteInterface.GetDeviceInfo(item.queuedSendAddress);
                    bool doRetry = sendPushNotifcationToPPS(item.queuedSendAddress, 
                                                            item.queuedSendCount, 
                                                            item.queuedSendMessage, 
                                                            di.notificationSound, 
                                                            di.deviceType, 
                                                            di.deviceToken, true);
                    // Retries never arm the timer, so any failure during the pass returns true. By
                    // then the server index has already moved on. The pass stops, and the
                    // remaining entries wait for the next tick, which tries them on the new
                    // server.
                    if (doRetry)
                    {
                        break;
                    }
                }

                // Entries not marked as answered, including every entry after a failure, stay
                // queued for the next tick.
                m_pushProxyFailover.queuedPushes.RemoveAll(p => p.queuedPushSent);

                m_allowResend = true;

                // Once the queue is empty, disposing the timer and clearing failOverInProgress
                // lets SendPushNotifcationToPPS send directly again, and the configuration fetched
                // next may change the period of the next timer. While entries remain, the timer
                // keeps firing.
                if (m_pushProxyFailover.queuedPushes.Count == 0)
                {
                    m_tmrFailOverTimer.Dispose();
                    m_pushProxyFailover.failOverInProgress = false;

                    // Now grab new timeout values.
                    M911LogInformation(M911OutputTarget.CONSOLE_AND_LOG, M911EventCategory.M911_SERVER,
                                      "Fail-over recovery complete: re-acquire configuration timeouts...");

                    SendConfigurationRequestToPPS();
                }
            }
        }
    }
}
