/*
 * Opens a TLS client connection in two asynchronous stages: a TCP connect on a TcpClient the
 * caller supplies, then client-side TLS authentication over that client's network stream.
 * BeginConnection stores the host name, client certificates and endpoint in fields, which the
 * completion handlers OnStreamConnected and OnAuthenticateAsClient read later, so each instance
 * serves one pending connection at a time. Results after the connect starts go to the
 * SecureConnectionResultsCallback given to the constructor, carrying either an SslStream or an
 * exception, tagged with the session ID that travels in the async state object. Dispose closes the
 * stored TcpClient once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ValleVex;

namespace Web911.Core.M9Comms
{
    public class SecureStreamClient: IDisposable
    {
        private X509CertificateCollection              m_clientCertificates;
        private RemoteCertificateValidationCallback    m_certValidationCallback;
        /// <summary>
        /// Read when the TCP connect completes, not when BeginConnection is called, so a change
        /// made in between still affects the handshake.
        /// </summary>
        private bool                                   m_checkCertificateRevocation;
        private SecureConnectionResultsCallback        m_connectionCallback;
        /// <summary>
        /// Created once in the constructor and used as the completion callback for the TCP connect.
        /// </summary>
        private AsyncCallback                          m_onStreamConnected;
        private AsyncCallback                          m_onAuthenticateAsClient;
        private TcpClient                              m_tcpClient;
        private IPEndPoint                             m_remoteEndPoint;
        private string                                 m_hostName;
        private SslProtocols                           m_protocols;
        /// <summary>
        /// Counter, not a flag: Dispose acts only on the call that raises it from 0 to 1.
        /// </summary>
        private int                                    m_disposed;

        public bool CheckCertificateRevocation {
            get { return m_checkCertificateRevocation; }
            set { m_checkCertificateRevocation = value; }
        }

        /// <summary>
        /// This overload uses SslProtocols.Tls12.
        /// </summary>
        public SecureStreamClient (
            SecureConnectionResultsCallback callback, 
            RemoteCertificateValidationCallback certValidationCallback)
            : this (callback, certValidationCallback, SslProtocols.Tls12)
        {

        }

        /// <summary>
        /// Only stores settings and starts no network activity; sslProtocols becomes the protocol
        /// set offered in the handshake.
        /// </summary>
        public SecureStreamClient (
            SecureConnectionResultsCallback callback,
            RemoteCertificateValidationCallback certValidationCallback,
            SslProtocols sslProtocols)
        {
            m_onStreamConnected = OnStreamConnected;
            m_onAuthenticateAsClient = OnAuthenticateAsClient;

            m_checkCertificateRevocation = false;

            m_certValidationCallback = certValidationCallback;
            m_connectionCallback = callback;
            m_protocols = sslProtocols;
            m_disposed = 0;
        }

        /// <summary>
        /// Dispose calls GC.SuppressFinalize on its first run, so this finalizer runs only if
        /// Dispose was never called.
        /// </summary>
        ~SecureStreamClient ()
        {
            Dispose ();
        }

        public void BeginConnection (
            string hostName,
            IPEndPoint remoteEndPoint,
            string sessionID,
            TcpClient tcpClient)
        {
            // Passes null for the client certificate collection.
            BeginConnection (
                hostName,
                remoteEndPoint,
                null,
                sessionID,
                tcpClient);
        }

        /// <summary>
        /// Overwrites the shared fields, so calling again before an earlier connection finishes
        /// changes the host name and certificates that the earlier handshake will use.
        /// </summary>
        public void BeginConnection(
            string hostName,
            IPEndPoint remoteEndPoint,
            X509CertificateCollection clientCertificates,
            string sessID,
            TcpClient tcpClient)
        {
            Logging.LogInfoMessage("Client connecting to: {0}", remoteEndPoint);
            m_tcpClient = tcpClient;
            m_clientCertificates = clientCertificates;
            m_hostName = hostName;
            m_remoteEndPoint = remoteEndPoint;

            // Exceptions thrown synchronously here are only logged; the connection callback is not
            // invoked for them. ArgumentNullException and ArgumentOutOfRangeException precede
            // ArgumentException because they derive from it.
            try
            {
                // The state object carries the session ID and the TcpClient to OnStreamConnected.
                m_tcpClient.BeginConnect(
                    remoteEndPoint.Address, 
                    remoteEndPoint.Port, 
                    new AsyncCallback(m_onStreamConnected),
                    new AsyncStateConnectObject { sessionID = sessID, tcpClient = m_tcpClient });
            }
            catch (ArgumentNullException e)
            {
                Logging.LogErrorMessage("BeginConnect ArgumentNullException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logging.LogErrorMessage("BeginConnect ArgumentOutOfRangeException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                Logging.LogErrorMessage("BeginConnect ArgumentException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (SocketException e)
            {
                Logging.LogErrorMessage("BeginConnect SocketException caught: SocketErrorCode {0}, Source {1}, Message {2}", e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Logging.LogErrorMessage("BeginConnect ObjectDisposedException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                Logging.LogErrorMessage("BeginConnect InvalidOperationException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (NotSupportedException e)
            {
                Logging.LogErrorMessage("BeginConnect NotSupportedException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (System.Exception e)
            {
                Logging.LogErrorMessage("BeginConnect Exception caught: Source {0}, Message {1}", e.Source, e.Message);
            }
        }

        /// <summary>
        /// Runs when the TCP connect finishes and either starts the TLS handshake or reports the
        /// failure.
        /// </summary>
        public void OnStreamConnected (IAsyncResult result)
        {
            SslStream clientSslStream = null;
            TcpClient tcpClient = null;
            AsyncStateConnectObject state = result.AsyncState as AsyncStateConnectObject;
            // Uses "as", so a missing state yields a null session ID; the cast below then throws
            // inside the try, and the outer catch reports that exception with a null session ID.
            string sessID = state != null ? state.sessionID : null;
            try {
                tcpClient = ((AsyncStateConnectObject)result.AsyncState).tcpClient;
                // Rethrows any connect failure, which the outer catch reports.
                tcpClient.EndConnect (result);
                if (tcpClient.Connected) {
                    try {
                        // False means disposing the SslStream also closes the TCP network stream.
                        bool leaveInnerStreamOpen = false;
                        clientSslStream = new SslStream (tcpClient.GetStream (), leaveInnerStreamOpen, m_certValidationCallback);
                        // The new state object holds the SslStream and session ID but not the
                        // TcpClient, which stays in m_tcpClient.
                        clientSslStream.BeginAuthenticateAsClient (
                            m_hostName,
                            m_clientCertificates,
                            m_protocols,
                            m_checkCertificateRevocation,
                            m_onAuthenticateAsClient,
                            new AsyncStateConnectObject { clientSslStream = clientSslStream, sessionID = sessID });
                    }
                    catch (Exception e) {
                        // Releases a stream that was created but whose handshake could not start,
                        // before reporting the error.
                        if (clientSslStream != null) {
                            clientSslStream.Dispose ();
                            clientSslStream = null;
                        }
                        m_connectionCallback (this, 
                            new SecureConnectionResults (e, sessID));
                    }
                }
                else {
                    // Reached when EndConnect succeeds but the client reports not connected;
                    // clientSslStream is still null here, so the result carries neither a stream
                    // nor an exception.
                    m_connectionCallback (this, 
                        new SecureConnectionResults (clientSslStream, sessID));
                }
            }
            catch (Exception e) {
                m_connectionCallback (this, 
                    new SecureConnectionResults (e, sessID));
            }
        }

        /// <summary>
        /// EndAuthenticateAsClient throws if the handshake fails or the validation callback rejects
        /// the server certificate. On success the stream is handed to the callback and is not
        /// disposed here.
        /// </summary>
        void OnAuthenticateAsClient (IAsyncResult result)
        {
            SslStream clientSslStream = ((AsyncStateConnectObject)result.AsyncState).clientSslStream;
            string sessID = ((AsyncStateConnectObject)result.AsyncState).sessionID;

            try {
                clientSslStream.EndAuthenticateAsClient (result);
                m_connectionCallback (this, 
                    new SecureConnectionResults (clientSslStream, sessID));
            }
            catch (System.Exception e) {
                // Disposing the stream also closes the underlying network stream, because
                // leaveInnerStreamOpen was false.
                if (clientSslStream != null) {
                    clientSslStream.Dispose ();
                    clientSslStream = null;
                }
                m_connectionCallback (
                    this,
                    new SecureConnectionResults (e, sessID));
            }
        }

        /// <summary>
        /// Interlocked.Increment makes only the first call close the TcpClient, even if calls race
        /// on different threads; later calls do nothing.
        /// </summary>
        public void Dispose ()
        {
            if (Interlocked.Increment (ref m_disposed) == 1) {
                if (m_tcpClient != null) {
                    m_tcpClient.Close ();
                    m_tcpClient = null;
                }
                GC.SuppressFinalize (this);
            }
        }

        /// <summary>
        /// Passed through IAsyncResult.AsyncState: the connect stage fills sessionID and tcpClient,
        /// the authenticate stage fills clientSslStream and sessionID.
        /// </summary>
        public class AsyncStateConnectObject
        {
            public SslStream clientSslStream;
            public string sessionID;
            public bool requestAllAlarms;
            public TcpClient tcpClient;
        }
    }
}
