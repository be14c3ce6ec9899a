using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Web.Configuration;
using ValleVex;

namespace Web911.Core.M9Comms
{
    /// <summary>
    /// The TLS channels to the Melvanor Server, one per web client (the user's Melvanor code).
    /// Each channel registers its client as a MobileView device, and the server's messages come
    /// back on it to that client's M911ReceiveInterface. The server's address and port are the
    /// MelvanorServerAddress and MelvanorServerPort appSettings.
    /// </summary>
    public class M911ServerInterface : Singleton<M911ServerInterface>
    {
        private class ClientChannel
        {
            public string clientID;
            public SslStream secureStream;
            public bool registered;
            public SecureStreamClient connection;
        }

        private readonly Dictionary<string, ClientChannel> m_channels = new Dictionary<string, ClientChannel>();
        private readonly object m_lock = new object();

        private M911ServerInterface()
        {
        }

        /// <summary>
        /// Starts connecting; the outcome arrives later, as the registration response on the
        /// receive interface or as a channel open error. Returns false when the attempt could not
        /// be started.
        /// </summary>
        public bool StartSecureClient(string clientID, string sessionID, bool registerWithServer,
                                      HandleChannelOpenErrorDelegate channelOpenError, M911ReceiveInterface receiveInterface)
        {
            try
            {
                string host = WebConfigurationManager.AppSettings["MelvanorServerAddress"];
                int port = Convert.ToInt32(WebConfigurationManager.AppSettings["MelvanorServerPort"]);
                IPAddress address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);

                var channel = new ClientChannel { clientID = clientID };
                // The server's certificate is its own self-signed one, so it is taken as it is.
                channel.connection = new SecureStreamClient((sender, results) =>
                {
                    if (results.AsyncException != null)
                    {
                        Logging.LogErrorMessage("CLIENT {0} - Unable to open channel: {1}", clientID, results.AsyncException.Message);
                        lock (m_lock)
                        {
                            // A channel already ended by RemoveClientData (its open timed out)
                            // reports nothing more.
                            if (!m_channels.ContainsValue(channel))
                            {
                                return;
                            }
                        }
                        RemoveClientData(clientID);
                        channelOpenError(M911ReceiveInterface.CHANNEL_OPEN_FAILURE, results.AsyncException.Message, clientID);
                        return;
                    }
                    channel.secureStream = results.SecureStream;
                    if (registerWithServer)
                    {
                        Singleton<M911SendInterface>.Instance.SendRequestToServer(results.SecureStream,
                            string.Format("/RegisterWithServer?address={0}&deviceToken={1}&deviceType=MobileView", clientID, results.SessionID));
                    }
                    receiveInterface.BeginReceiveFromServer(results.SecureStream);
                }, (sender, certificate, chain, errors) => true);

                lock (m_lock)
                {
                    RemoveClientData(clientID);
                    m_channels[clientID] = channel;
                }
                channel.connection.BeginConnection(host, new IPEndPoint(address, port), sessionID, new TcpClient());
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogErrorMessage("CLIENT {0} - Unable to start channel: {1}", clientID, ex.Message);
                return false;
            }
        }

        public SslStream FindClientStream(string clientID)
        {
            lock (m_lock)
            {
                ClientChannel channel;
                return m_channels.TryGetValue(clientID, out channel) ? channel.secureStream : null;
            }
        }

        public string FindClientID(SslStream secureStream)
        {
            lock (m_lock)
            {
                ClientChannel channel = m_channels.Values.FirstOrDefault(c => c.secureStream == secureStream);
                return channel != null ? channel.clientID : null;
            }
        }

        public void RegisterWithServerComplete(SslStream secureStream, bool registered)
        {
            lock (m_lock)
            {
                ClientChannel channel = m_channels.Values.FirstOrDefault(c => c.secureStream == secureStream);
                if (channel != null)
                {
                    channel.registered = registered;
                }
            }
        }

        public void UnregisterWithServer(string clientID)
        {
            SslStream secureStream = FindClientStream(clientID);
            if (secureStream != null)
            {
                Singleton<M911SendInterface>.Instance.SendRequestToServer(secureStream, "/UnRegisterWithServer?address=" + clientID);
            }
        }

        /// <summary>
        /// Forgets the client's channel. One that has not registered (still opening, or its open
        /// timed out) is closed, so it cannot open later; a registered stream closes when the
        /// server answers the unregistration or drops the connection.
        /// </summary>
        public void RemoveClientData(string clientID)
        {
            lock (m_lock)
            {
                ClientChannel channel;
                m_channels.TryGetValue(clientID, out channel);
                m_channels.Remove(clientID);
                if (channel != null && !channel.registered)
                {
                    channel.connection.Dispose();
                }
            }
        }
    }
}
