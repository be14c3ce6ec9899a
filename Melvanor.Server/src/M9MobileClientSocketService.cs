/*
 * Runs a TLS-wrapped TCP listener that accepts mobile clients, reads HTTP-style GET request lines
 * from each connection, and passes recognised commands to the subscribers of
 * ClientRequestReceived, answering each with a fixed, empty-body HTTP status line. Callers
 * construct the service, call M9MCSetListener, then call M9MCAcceptConnections once. Each accepted
 * socket then moves through a chain of async callbacks: ProcessAsyncConnection wraps it in an
 * SslStream, startSSL begins the server handshake, and ProcessAsyncAuthenticateAsServer finishes
 * it and posts the first read. ProcessAsyncReceive then collects text until a blank line, answers,
 * and posts the next read on the same state object. The accept callback posts the next accept
 * before returning, except when the listener is no longer bound. The logging delegates are static
 * and shared by all instances, because the static send helpers use them too.
 */
using System;
using System.IO;
using Melvanor.Common;
using System.Text;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;

namespace Melvanor.Server
{
    /// <summary>
    /// One instance owns one TcpListener and every per-connection callback chain started from it.
    /// Its public surface is the listener lifecycle (set, accept, close) plus the
    /// ClientRequestReceived event, which decides each reply.
    /// </summary>
    public class M9MobileClientSocketService
    {
        //
        // Class for handling requests from the mobile devices.
        //

        private const int m_listenBacklog = 500;
        /// <summary>
        /// These are static so that the static sendResponseToMobileClient and processAsyncSend can
        /// log. The constructor overwrites all three on each new instance, so the most recently
        /// constructed service's diagnostics supply them for every instance.
        /// </summary>
        private static M911StatusAndDiagnostics M911LogInformation = null;
        private static M911StatusAndDiagnostics M911LogWarning = null;
        private static M911StatusAndDiagnostics M911LogError = null;
        /// <summary>
        /// Diagnostics object passed to the constructor. Its three log delegates are copied into
        /// the static fields, and the object itself is handed to M9X509Certificate.Init.
        /// </summary>
        private M9StatusAndDiagnostics m_m9StatusAndDiagnostics = null;
                
        /// <summary>
        /// Raised once per complete GET whose path names a known command. The returned
        /// ClientRequestStatus picks the reply: OK maps to a per-command status line, BAD_REQUEST
        /// to 400, and any other value to 500. With several subscribers, C# delegate invocation
        /// returns the last handler's value. With none, the event is not raised and the client gets
        /// 500.
        /// </summary>
        public event HandleMobileRequestDelegate ClientRequestReceived;

        /// <summary>
        /// Stores the port but opens no socket, so M9MCSetListener must run before
        /// M9MCAcceptConnections.
        /// </summary>
        public M9MobileClientSocketService(int port, M9StatusAndDiagnostics m9StatusAndDiagnostics)
        {
            m_m9StatusAndDiagnostics = m9StatusAndDiagnostics;
            M911LogInformation = m_m9StatusAndDiagnostics.M9LogInformation;
            M911LogWarning = m_m9StatusAndDiagnostics.M9LogWarning;
            M911LogError = m_m9StatusAndDiagnostics.M9LogError;
            // Init runs here, before any listener exists, so it has already run by the time
            // startSSL first calls GetX509Certificate.
            M9X509Certificate.Init(m_m9StatusAndDiagnostics);

            m_M9serverPort = port;
        }

        /// <summary>
        /// Lets the owner check that a handler is attached before accepting clients; without one,
        /// every valid request is answered with 500.
        /// </summary>
        public bool ClientRequestReceivedSet()
        {
            return ClientRequestReceived != null;
        }

        /// <summary>
        /// Stays null until M9MCSetListener creates it. Until then, M9MCAcceptConnections hits a
        /// NullReferenceException in its generic catch and returns false, and M9MCCloseListener
        /// swallows the same exception in its empty catch.
        /// </summary>
        private TcpListener m_tcpServer = null;
        private int m_M9serverPort;

        /// <summary>
        /// Returns true only when the configured address resolves and Start succeeds. Every failure
        /// is logged and yields false, leaving m_tcpServer either null or a listener that is not
        /// listening.
        /// </summary>
        public bool M9MCSetListener()
        {
            bool retval = false;

            try
            {
                //
                // want to support IPv4 & IPv6
                //

                IPAddress ipAddress;
                // The configured web-server address is resolved into ipAddress. Any status string
                // other than exactly "OK" aborts before a listener is built, so no port is opened
                // on an unresolved address.
                string status = M9ServerConfiguration.ValidateIPAddressHostName(M9ServerConfiguration.WebServerIPAddress, out ipAddress);
                if (status != "OK")
                {
                    M911LogError(M911OutputTarget.PopUpListBox, M911EventCategory.WebCommunications, "Unable to resolve configured web server address: {0}", M9ServerConfiguration.WebServerIPAddress);
                    return false;
                }

                // Binding to the resolved address limits the listener to that one local address.
                // An out-of-range port throws ArgumentOutOfRangeException here and lands in the
                // outer catch, not the inner one.
                m_tcpServer = new TcpListener(ipAddress, m_M9serverPort);

                //
                // Start method begins listening.
                //
                // backlog parameter: listening queue
                //
                try
                {
                    // Start binds and listens with a queue of up to 500 pending connections.
                    // retval becomes true only if this call returns without throwing, for example
                    // when the address is not already in use.
                    m_tcpServer.Start(m_listenBacklog);

                    //
                    // If true, we want to continue processing.
                    //
                    retval = true;
                }
                catch (SocketException e)
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                                "Listener.Start SocketException caught: SocketErrorCode {0}, Source: {1}, Message: {2}",
                                e.SocketErrorCode, e.Source, e.Message);
                }
                catch (ArgumentOutOfRangeException e)
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                                "Listener.Start ArgumentOutOfRangeException caught: Source: {0}, Message: {1}", e.Source, e.Message);
                }
                catch (InvalidOperationException e)
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                                "Listener.Start InvalidOperationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
                }
                catch (Exception e)
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                                "Listener.Start Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
                }
            }
            catch (ArgumentNullException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "TcpListener ArgumentNullException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (ArgumentOutOfRangeException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "TcpListener ArgumentOutOfRangeException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "TcpListener Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }

            return retval;
        }

        /// <summary>
        /// Stops the listener; any accept still pending completes into ProcessAsyncConnection.
        /// Connections already accepted keep their own SslStreams and are not closed here.
        /// </summary>
        public void M9MCCloseListener()
        {
            try
            {
                M911LogInformation(M911OutputTarget.PopUpListBox, M911EventCategory.WebCommunications, "Closing web interface.");
                m_tcpServer.Stop();
            }
            catch // catch exception, no other exceptions can be throw from .Stop(); this method
            {
            }
        }

        /// <summary>
        /// Posts a single asynchronous accept and returns at once. True means only that
        /// BeginAcceptTcpClient was issued, not that a client connected. Later accepts are chained
        /// from ProcessAsyncConnection, so this is called once after a successful M9MCSetListener.
        /// </summary>
        public bool M9MCAcceptConnections()
        {
            bool retval = false;

            try
            {
                // The listener is passed as the async state so the callback ends the accept on the
                // same object that began it.
                m_tcpServer.BeginAcceptTcpClient(new AsyncCallback(ProcessAsyncConnection), m_tcpServer);
                retval = true;
            }
            catch (SocketException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginAcceptTcpClient SocketException caught: SocketErrorCode {0}, Source: {1}, Message: {2}",
                            e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginAcceptTcpClient ObjectDisposedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginAcceptTcpClient Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }

            return retval;
        }


        /// <summary>
        /// Completion callback for the accept. It turns the pending connection into a TcpClient,
        /// starts the TLS handshake, and posts the next accept no matter what happened in between.
        /// </summary>
        private void ProcessAsyncConnection(IAsyncResult result)
        {
            TcpClient client = null;

            try
            {
                TcpListener listener = (TcpListener)result.AsyncState;
                // An unbound socket is taken to mean the listener has been stopped. Returning
                // here, inside the try, skips the re-arm call at the end of the method, so the
                // accept chain ends instead of retrying on a dead listener.
                if (!listener.Server.IsBound)
                    return;

                client = listener.EndAcceptTcpClient(result);
                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "M9MobileClientSocketService: Connection request received from a client");

                // leaveInnerStreamOpen is false, so closing the SslStream later also closes the
                // client's NetworkStream.
                SslStream sslStream = new SslStream(client.GetStream(), false);

                // startSSL returns true as soon as the handshake has been started; its outcome is
                // handled in ProcessAsyncAuthenticateAsServer, which closes the stream itself on
                // failure. Only a false here, such as a missing certificate, closes the client in
                // this method.
                if (!startSSL(sslStream))
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity, "M9MobileClientSocketService: Authentication failed - closing the connection.");
                    client.Close();
                }
            }
            catch (SocketException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndAcceptTcpClient SocketException caught: SocketErrorCode {0}, Source: {1}, Message: {2}",
                            e.SocketErrorCode, e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndAcceptTcpClient InvalidOperationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "EndAcceptTcpClient Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
                // This call sits after the try/catch, so an exception from EndAcceptTcpClient or
                // startSSL is logged and the loop still goes on; only the IsBound return above
                // stops it.
                M9MCAcceptConnections(); // accept next client request, always do this, even if we can not accept request from this client
        }

        /// <summary>
        /// Returns true once the server-side handshake has begun. Returns false when no certificate
        /// is available or BeginAuthenticateAsServer threw; each specific catch logs and falls
        /// through to the final return false, and the generic catch also logs any inner exception.
        /// </summary>
        private bool startSSL(SslStream sslStream)
        {
            try
            {
                X509Certificate2 serverCertificate = M9X509Certificate.GetX509Certificate();

                // Without a certificate TLS cannot start; the false return makes
                // ProcessAsyncConnection close the client.
                if (serverCertificate == null)
                    return false;

                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity, "M9MobileClientSocketService: About to call BeginAuthenticateAsServer for SSL Stream.");

                //
                // User data being passed along
                //
                AsyncStateObject state = new AsyncStateObject();
                // The stream travels in the async state so the completion callback can end the
                // handshake and start reading on the same SslStream.
                state.sslStream = sslStream;

                //
                // authenticate client using certificate
                //
                sslStream.BeginAuthenticateAsServer(serverCertificate, false, SslProtocols.Tls12, true,
                                                    new AsyncCallback(ProcessAsyncAuthenticateAsServer), state);
                // In the call above, no client certificate is requested, only TLS 1.2 is allowed,
                // and revocation checking is turned on. A client that cannot complete that
                // handshake fails in the completion callback, not here, so true means only that
                // the handshake is in progress.
                return true;
            }
            catch (ArgumentNullException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginAuthenticateAsServer ArgumentNullException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginAuthenticateAsServer ArgumentException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (AuthenticationException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginAuthenticateAsServer AuthenticationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginAuthenticateAsServer ObjectDisposedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginAuthenticateAsServer InvalidOperationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (PlatformNotSupportedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginAuthenticateAsServer PlatformNotSupportedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginAuthenticateAsServer Exception: {0}", e.Message);
                if (e.InnerException != null)
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                                "Inner exception: {0}", e.InnerException.Message);
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Completes the handshake begun in startSSL. On success the stream is ready for
        /// application data and the first read is posted; on any failure the stream is closed,
        /// which also closes the client socket because the SslStream owns it.
        /// </summary>
        private void ProcessAsyncAuthenticateAsServer(IAsyncResult result)
        {
            try
            {
                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.General, "ProcessAsyncAuthenticateAsServer entered");
                AsyncStateObject state = (AsyncStateObject)result.AsyncState;
                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.General, "ProcessAsyncAuthenticateAsServer got async state");

                SslStream ssl = state.sslStream;
                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.General, "ProcessAsyncAuthenticateAsServer got sslStream");
                ssl.EndAuthenticateAsServer(result); // throws if the handshake failed

                M9X509Certificate.DisplayAuthenticatedStreamProperties(ssl);
                // Limits how long the synchronous Write in sendResponseToMobileClient can block on
                // a stalled client. A timeout shows up there as an IOException that is logged, not
                // rethrown.
                ssl.WriteTimeout = 5000; // in milliseconds

                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "Server SSL/TLS authentication successful.\n");

                // Reading starts only after authentication completes, since SslStream rejects
                // application reads before the handshake is done.
                startAsyncReceive(ssl);
            }
            catch (Exception e)
            {
                // Every failure, including EndAuthenticateAsServer rejecting the handshake, leads
                // to closing the stream just below, so such a client never reaches the read loop.
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "Server SSL/TLS authentication not successful: Exception: {0}", e.Message);
                if (e.InnerException != null)
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                                "Inner exception: {0}", e.InnerException.Message);
                }
                ((AsyncStateObject)result.AsyncState).sslStream.Close();
            }
        }

        /// <summary>
        /// Posts the first read on a freshly authenticated stream with a new state object, so each
        /// connection gets its own buffer and StringBuilder. Errors are only logged; the stream is
        /// neither closed nor retried.
        /// </summary>
        private void startAsyncReceive(SslStream sslStream)
        {
            try
            {
                AsyncStateObject receiveStateObj = new AsyncStateObject();
                receiveStateObj.sslStream = sslStream;
                // Each read asks for at most BUFFER_SIZE bytes, so a longer request arrives over
                // several callbacks and is rebuilt in state.sb.
                sslStream.BeginRead(receiveStateObj.buffer, 0, AsyncStateObject.BUFFER_SIZE, new AsyncCallback(ProcessAsyncReceive), receiveStateObj);
            }
            catch (ArgumentNullException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead ArgumentNullException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead ArgumentException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (SocketException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead SocketException caught: SocketErrorCode {0}, Source: {1}, Message: {2}",
                            e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead ObjectDisposedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (IOException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead IOException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead InvalidOperationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
        }

        /// <summary>
        /// Posts the next read reusing the same state object, so text already collected in state.sb
        /// is kept and new bytes are appended to it. The caller clears sb first once a message has
        /// been fully handled.
        /// </summary>
        private void continueAsyncReceive(AsyncStateObject state)
        {
            try
            {
                state.sslStream.BeginRead(state.buffer, 0, AsyncStateObject.BUFFER_SIZE, new AsyncCallback(ProcessAsyncReceive), state);
            }
            catch (ArgumentNullException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead ArgumentNullException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead ArgumentException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (SocketException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead SocketException caught: SocketErrorCode {0}, Source: {1}, Message: {2}",
                            e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead ObjectDisposedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (IOException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead IOException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead InvalidOperationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "BeginRead Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
        }

        /// <summary>
        /// Wraps EndRead so that any exception is logged and turned into 0. ProcessAsyncReceive
        /// treats that 0 exactly like the peer closing the channel: device data is removed and the
        /// stream is closed.
        /// </summary>
        private int endRead(SslStream s, IAsyncResult result)
        {
            try
            {
                return s.EndRead(result);
            }
            catch (ArgumentNullException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndRead ArgumentNullException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndRead ArgumentException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (SocketException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndRead SocketException caught: SocketErrorCode {0}, Source: {1}, Message: {2}",
                            e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndRead ObjectDisposedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (IOException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndRead IOException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndRead InvalidOperationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndRead Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }

            return 0;
        }

        /// <summary>
        /// Read completion callback and the per-connection message loop. It decodes the new bytes,
        /// waits for a blank line, answers one request, and posts the next read on the same state.
        /// </summary>
        private void ProcessAsyncReceive(IAsyncResult result)
        {
            AsyncStateObject state = (AsyncStateObject)result.AsyncState;
            SslStream s = state.sslStream;
            // A result of 0 means either an orderly close by the client or a failed EndRead.
            int bytes = endRead(s, result);

            M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "M9MobileClientSocketService: Received {0} bytes from SSL Stream {1}.", bytes, s);

            if (bytes > 0)
            {
                // A new UTF-8 decoder per callback decodes only the bytes of this read. With bytes
                // at 10 of plain ASCII, GetCharCount sizes the array to 10 characters before
                // GetChars fills it.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                Char[] chars = new Char[decoder.GetCharCount(state.buffer, 0, bytes)];
                decoder.GetChars(state.buffer, 0, bytes, chars, 0);
                // Appends rather than replaces, so a request that arrives in pieces is rebuilt in
                // order.
                state.sb.Append(chars);

                //
                // Check for end-of-message indicator ('\r\n\r\n')
                //
                // Note: I tested with UTF-8, UTF-7, UTF-32 & UTF-16 - don't do any better.
                //
                if (state.sb.ToString().IndexOf("\r\n\r\n") == -1 && bytes != 0)
                {
                    // The whole collected text is searched each time, so a terminator split across
                    // two reads is found once its second half arrives. Until then nothing is
                    // parsed and another read is posted.
                    M911LogWarning(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "M9MobileClientSocketService: End of message indicator not found, receive continuing...");
                    continueAsyncReceive(state); // Get the rest of the data.
                }
                else
                {
                    M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "M9MobileClientSocketService: Begin new message processing.");

                    string response;
                    string output = "OK";
                    // Splitting on CRLF with StringSplitOptions.None keeps empty entries. For
                    // example, "GET /pingrequest HTTP/1.1\r\nHost: h\r\n\r\n" gives four elements,
                    // the last two empty, and analyzeReceivedData uses that last empty element.
                    string[] headers = state.sb.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);

                    // req.status picks the branch: GET_DATA_OK calls the handler and
                    // GET_DATA_ERROR returns 400. The other values ("OK" for a 200 status line,
                    // "ERROR" for anything else) send no reply and leave output as "OK" for the
                    // log.
                    clientRequest req = analyzeReceivedData(headers);

                    if (req.status == "GET_DATA_OK")
                    {
                        if (ClientRequestReceived != null)
                        {
                            // The handler receives the stream wrapped in MobileDeviceData, the
                            // bare command name and the full request target as payload, e.g.
                            // "pingrequest" and "/pingrequest?x=1".
                            MobileDeviceData mobileDeviceData = new MobileDeviceData(s);
                            ClientRequestStatus clientStatus = ClientRequestReceived(req.requestName, req.payload, mobileDeviceData);

                            if (clientStatus == ClientRequestStatus.OK)
                            {
                                // Success codes depend on the command: registerwithserver gets
                                // 201, unregisterwithserver a 303 line, pingrequest 204, and every
                                // other command 202. All have Content-Length 0 and no body.
                                if (req.requestName == "registerwithserver")
                                    response = "HTTP/1.1 201 Created\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                                else if (req.requestName == "unregisterwithserver")
                                    response = "HTTP/1.1 303 OK\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                                else if (req.requestName == "pingrequest")
                                    response = "HTTP/1.1 204 No Content\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                                else
                                    response = "HTTP/1.1 202 Accepted\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";

                                sendResponseToMobileClient(s, response);
                            }
                            else
                            {
                                // Only BAD_REQUEST maps to 400; any other non-OK value is answered
                                // with 500.
                                if (clientStatus == ClientRequestStatus.BAD_REQUEST)
                                    response = "HTTP/1.1 400 Bad Request\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                                else
                                    response = "HTTP/1.1 500 Internal Server Error\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";

                                sendResponseToMobileClient(s, response);
                            }
                        }
                        else
                        {
                            // No subscriber: the event is not raised and the valid request still
                            // gets a 500 reply.
                            response = "HTTP/1.1 500 Internal Server Error\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                            sendResponseToMobileClient(s, response);
                        }

                        // Keeps only the status line for the log entry below, e.g. "HTTP/1.1 201
                        // Created". Every response string built above contains CRLF, so IndexOf
                        // cannot return -1 here.
                        output = response.Substring(0, response.IndexOf("\r\n"));
                    }
                    else if (req.status == "GET_DATA_ERROR")
                    {
                        M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "M9MobileClientSocketService: Received a Bad GET request from client ");

                        response = "HTTP/1.1 400 Bad Request\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                        sendResponseToMobileClient(s, response);
                        output = response.Substring(0, response.IndexOf("\r\n"));
                    }

                    M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "M9MobileClientSocketService: End new message processing: {0}", output);

                    // After an unregisterwithserver request, this method posts no further read on
                    // the stream, whatever the handler returned. For every other outcome,
                    // including requests that got no reply, the text is cleared and the connection
                    // goes on reading.
                    if (req.requestName != "unregisterwithserver")
                    {
                        state.sb.Clear();
                        continueAsyncReceive(state);
                    }
                }
            }
            else
            {
                // Close the SslStream
                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "M9MobileClientSocketService: A mobile or web client has terminated or closed the channel. Waiting for new connections.");

                // Removes the device data kept for this stream before closing it. This path is
                // also taken after a failed read, because endRead turns the failure into 0.
                MobileDeviceAddressManagement.RemoveDeviceData(s);

                // Close stream and return for more connections
                s.Close();
            }
        }

        /// <summary>
        /// Result of parsing one request: requestName is the bare command name (null unless the GET
        /// was recognised) and payload is the raw request target. status is one of "ERROR",
        /// "GET_DATA_ERROR", "GET_DATA_OK" or "OK".
        /// </summary>
        private class clientRequest
        {
            public string requestName;
            public string status;
            public string payload;

            public clientRequest() { }
        }

        /// <summary>
        /// Classifies the split lines by the first one. A GET starts as GET_DATA_ERROR and becomes
        /// GET_DATA_OK only when checkCommand recognises the target and the last element is empty.
        /// An HTTP/1.1 status line becomes "OK" only for code 200; everything else stays "ERROR".
        /// </summary>
        private clientRequest analyzeReceivedData(string[] headers)
        {
            /*
             * 
            GET /M9MobileDataService/M9MobileDataService.svc/pushnotificationid HTTP/1.1
            Host: webserver:8085
            Connection: keep-alive
            Cache-Control: max-age=0
            Accept: application/xml, text/xml, *
            User-Agent: Mozilla/3.0 (compatible; WinHTTPClient)
            xsi:type: soapenc:string 
             * 
            GET /M9MobileDataService/M9MobileDataService.svc/requestalarm?alarmId=B9B761AC-CE7F-4c4f-8B18-2422F3AD9DD8,userId= HTTP/1.1
            Host: webserver:8085
            Connection: keep-alive
            Cache-Control: max-age=0
            Accept: application/xml, text/xml, *
            User-Agent: Mozilla/3.0 (compatible; WinHTTPClient)
            xsi:type: soapenc:string
             * 
            HTTP/1.1 200 OK
            Date: Thu, 29 Dec 2011 19:10:47 GMT
            Server: gSOAP/2.8
            Content-Type: text/html; charset=utf-8
            Content-Length: 124 0
             *
             * 
            GET /M9MobileDataService/M9MobileDataService.svc/healthrequest?pingTimeout=30,userId= HTTP/1.1
            Host: webserver:8085
            Connection: keep-alive
            Cache-Control: max-age=0
            Accept: application/xml, text/xml, *
            User-Agent: Mozilla/3.0 (compatible; WinHTTPClient)
            xsi:type: soapenc:string 
             * 
            GET /M9MobileDataService/M9MobileDataService.svc/reportrequest?fromTime=2010-09-19T04:34:15Z,toTime=2010-09-19T05:10:45Z,userId= HTTP/1.1
            Host: webserver:8085
            Connection: keep-alive
            Cache-Control: max-age=0
            Accept: application/xml, text/xml, *
            User-Agent: Mozilla/3.0 (compatible; WinHTTPClient)
            xsi:type: soapenc:string 
             * 
            GET /M9MobileDataService/M9MobileDataService.svc/reportItemRequest?itemId=7d8ff1f9-e9aa-436e-a6c7-afa65f336487,userId= HTTP/1.1
            Host: webserver:8085
            Connection: keep-alive
            Cache-Control: max-age=0
            Accept: application/xml, text/xml, *
            User-Agent: Mozilla/3.0 (compatible; WinHTTPClient)
            xsi:type: soapenc:string 
             * 
            HTTP/1.1 200 OK
            Date: Wed, 07 Sep 2011 15:43:09 GMT
            Server: gSOAP/2.8
            Content-Length: 0
            Content-Type: text/html
            Connection: keep-alive
             * 
             */

            clientRequest retRequest = new clientRequest();
            // Default for unknown methods, which ProcessAsyncReceive does not answer.
            retRequest.status = "ERROR";

            if (headers.Length > 0)
            {
                // Splitting on single spaces means a double space yields an empty element; "GET
                // /x HTTP/1.1" puts "" in firstHeader[1] and the command check fails.
                string[] firstHeader = headers[0].Split(' '); // HTTP Header parameters are always separeted by a space

                // Trim removes only surrounding whitespace and the comparison is case-sensitive,
                // so a lowercase "get" falls to the unknown-request branch.
                if (firstHeader[0].Trim() == "GET")
                {
                    retRequest.status = "GET_DATA_ERROR";
                    // The length test covers a bare "GET" with no target; command is then null and
                    // the request is logged as bad.
                    string command = firstHeader.Length > 1 ? checkCommand(firstHeader[1].Trim()) : null;

                    if (command != null)
                    {
                        // The last element is empty only when the text ends with CRLF. Bytes
                        // received after the blank line, such as the start of a second request in
                        // the same read, make it non-empty, and the request is answered with 400.
                        if (headers[headers.Length - 1] == "")
                        {
                            retRequest.requestName = command;
                            retRequest.payload = firstHeader[1].Trim();
                            retRequest.status = "GET_DATA_OK";
                        }
                    }
                    else
                    {
                        M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "Received a Bad GET request from client: requestName is null");
                    }
                }
                else if (firstHeader[0].Trim() == "HTTP/1.1")
                {
                    // A status line from the client counts as valid only with code 200; "HTTP/1.1
                    // 404 Not Found" leaves status at "ERROR".
                    if (firstHeader.Length < 2 || firstHeader[1].Trim() != "200")
                    {
                        M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "Received an invalid response handshake from client.");
                    }
                    else
                    {
                        retRequest.status = "OK";
                    }
                }
                else
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "Received an unknown request from client: {0}", firstHeader[0].Trim());
                }
            }

            return retRequest;
        }

        /// <summary>
        /// Maps a request target to a command name. The part before the first '?' must equal one of
        /// the ten entries, leading slash included, so only a single-segment path can match. For
        /// "/PingRequest?x=1", "/pingrequest" is found at index 8 and "pingrequest" is returned; an
        /// unknown path gives null.
        /// </summary>
        private string checkCommand(string req)
        {
            string[] pathAndQuery = req.Split('?');

            string[] requestNames = { "/requestpushinfo",
                                      "/requestalarm",
                                      "/ackalarm",
                                      "/healthrequest",
                                      "/reportrequest",
                                      "/reportitemrequest",
                                      "/registerwithserver",
                                      "/unregisterwithserver",
                                      "/pingrequest",
                                      "/registernotificationsound"};

            // Lowercasing makes the match case-insensitive, so "/reportItemRequest" finds
            // "/reportitemrequest".
            int idx = Array.IndexOf(requestNames, pathAndQuery[0].ToLower());

            if (idx != -1)
            {
                string retVal = requestNames[idx];
                // Substring(1, Length - 1) is everything after the first character: "/ackalarm"
                // becomes "ackalarm".
                retVal = retVal.Substring(1,retVal.Length - 1); // get rid of the '/'
                return retVal;
            }

            return null;
        }

        /// <summary>
        /// Writes the whole response synchronously on the calling thread, which here is the read
        /// callback, so the next read is posted only after the write finishes or fails. Failures
        /// are logged and never reach the caller.
        /// </summary>
        private static void sendResponseToMobileClient(SslStream sendSslStream, string response)
        {
            // Sends response to client
            try
            {
                M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                "M9MobileClientSocketService: Sending response to client:\n\n{0} ", response);

                // Encode a string to send
                byte[] x = Encoding.UTF8.GetBytes(response);

                // Written under the stream's lock, as the server's own messages are, so no two
                // writes on one client's stream overlap.
                lock (sendSslStream)
                {
                    // Write can block for up to WriteTimeout, 5000 ms as set after the handshake,
                    // before failing with an IOException that is caught below.
                    sendSslStream.Write(x, 0, x.Length);
                }
            }
            catch (ArgumentNullException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginWrite ArgumentNullException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginWrite ArgumentException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (SocketException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginWrite SocketException caught: SocketErrorCode {0}, Source: {1}, Message: {2}",
                            e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginWrite ObjectDisposedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (IOException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginWrite IOException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (NotSupportedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginWrite NotSupportedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginWrite InvalidOperationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebSecurity,
                            "BeginWrite Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
        }

        /// <summary>
        /// Completion callback for BeginWrite calls that pass an AsyncStateObject as state; it ends
        /// the write on state.sslStream. The completion message is logged before EndWrite, so it
        /// appears even when EndWrite then throws and an error is logged as well.
        /// </summary>
        public static void processAsyncSend(IAsyncResult result)
        {
            M911LogInformation(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.General,
                                "M9MobileClientSocketService: Async send complete.");
            try
            {
                AsyncStateObject state = (AsyncStateObject)result.AsyncState;
                state.sslStream.EndWrite(result);
            }
            catch (ArgumentNullException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndWrite ArgumentNullException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndWrite ArgumentException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (SocketException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndWrite SocketException caught: SocketErrorCode {0}, Source: {1}, Message: {2}",
                            e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndWrite ObjectDisposedException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (IOException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndWrite IOException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndWrite InvalidOperationException caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications,
                            "EndWrite Exception caught: Source: {0}, Message: {1}", e.Source, e.Message);
            }
        }
    }
}
