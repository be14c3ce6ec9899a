/*
 * Starts an HttpListener on the first IPv4 address a host name resolves to, serving plain HTTP on
 * one port and HTTPS on another, and hands each incoming request context to a delegate supplied by
 * the caller. CreateHTTPListener stores the delegate, builds both prefixes, starts the listener
 * and posts the first asynchronous accept through ListenForRequests. Each accept completes in
 * ListenerCallback, which ends it, runs the delegate and then calls ListenForRequests again, so
 * the next request is accepted only after the delegate returns. The delegate field is shared by
 * every callback and is replaced on each CreateHTTPListener call.
 */
namespace ValleVex
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    public class HTTPListenerAgent
    {
        #region INSTANCE_VARIABLES

        /// <summary>
        /// Request handler that ListenerCallback invokes with each accepted context;
        /// CreateHTTPListener sets it before the listener starts.
        /// </summary>
        private System.Action<HttpListenerContext> m_processContext = null;
        #endregion ~INSTANCE_VARIABLES

        public HTTPListenerAgent()
        {
        }

        /// <summary>
        /// Returns true once the listener is started and the first accept is posted; on any
        /// exception, including the one thrown when no IPv4 address is found, it logs the error and
        /// returns false.
        /// </summary>
        public Boolean CreateHTTPListener(string hostNameOrAddress, 
                                          int Port,
                                          int SSLPort,
                                          string AppName,
                                          System.Action<HttpListenerContext> ProcessContext)
        {
            m_processContext = ProcessContext;
            try
            {
                ValleVex.Logging.LogDebugMessage("createHTTPListener: TcpListener: IPAddress:SSLPort = {0}:{1}", hostNameOrAddress, SSLPort);
                IPAddress[] localIPs = Dns.GetHostAddresses(hostNameOrAddress);
                IPAddress ipAddress = null;
                // Only IPv4 addresses are used: IPv6 entries are logged and skipped, and the first
                // IPv4 match ends the loop.
                foreach (IPAddress address in localIPs)
                {
                    ValleVex.Logging.LogDebugMessage("createHTTPListener: TcpListener: add.AddressFamily = {0}", address.AddressFamily);
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = new IPAddress(address.GetAddressBytes());
                        break;
                    }
                }

                // An empty DNS result, or one with only IPv6 entries, leaves ipAddress null; the
                // exception thrown here is caught by the general handler below and becomes a false
                // return.
                if (ipAddress == null)
                {
                    throw new Exception("Unknown or illegal address for " + AppName + " (check configuration).");
                }

                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, Port);
                IPEndPoint sslLocalEndPoint = new IPEndPoint(ipAddress, SSLPort);

                ValleVex.Logging.LogDebugMessage("createHTTPListener: TcpListener: ipAddress = {0}  SSL Port = {1}  Port = {2}", ipAddress.ToString(), SSLPort, Port);
                String prefix = String.Format("http://{0}/", localEndPoint.ToString());
                String sslPrefix = String.Format("https://{0}/", sslLocalEndPoint.ToString());
                string[] prefs = { prefix, sslPrefix };

                HttpListener listener = new HttpListener();
                foreach (String pref in prefs)
                {
                    listener.Prefixes.Add(pref);
                    ValleVex.Logging.LogDebugMessage("listening on: {0}", pref);
                }
                listener.Start();

                ListenForRequests(listener);

                return true;
            }
            catch (ArgumentNullException e)
            {
                ValleVex.Logging.LogErrorMessage("CreateHTTPListener ArgumentNullException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                ValleVex.Logging.LogErrorMessage("CreateHTTPListener Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            return false;
        }

        private void ListenForRequests(HttpListener listener)
        {
            try
            {
                listener.BeginGetContext(ListenerCallback, listener);
                ValleVex.Logging.LogDebugMessage("Listener waiting for request...");
            }
            catch (SocketException e)
            {
                ValleVex.Logging.LogErrorMessage("ListenForRequests SocketException caught: SocketErrorCode {0}, Source {1}, Message {2}", e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                ValleVex.Logging.LogErrorMessage("ListenForRequests ObjectDisposedException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                ValleVex.Logging.LogErrorMessage("ListenForRequests Exception caught: Source {0}, Message {1}", e.Source, e.Message);
            }
        }

        public void ListenerCallback(IAsyncResult result)
        {
            // ListenForRequests passed the listener as the async state, so the same listener is
            // re-armed below.
            HttpListener listener = (HttpListener)result.AsyncState;
            try
            {
                ValleVex.Logging.LogDebugMessage("ListenerCallback: Received request.");

                HttpListenerContext context = listener.EndGetContext(result);
                m_processContext(context);
            }
            catch (ArgumentNullException e)
            {
                ValleVex.Logging.LogErrorMessage("ListenerCallback ArgumentNullException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                ValleVex.Logging.LogErrorMessage("ListenerCallback ArgumentException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                ValleVex.Logging.LogErrorMessage("ListenerCallback ObjectDisposedException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                ValleVex.Logging.LogErrorMessage("ListenerCallback InvalidOperationException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                ValleVex.Logging.LogErrorMessage("ListenerCallback Exception caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            // Re-arms the accept after both a handled request and a logged failure, so one failing
            // request does not end the accept loop.
            ListenForRequests(listener);
        }
    }
}
