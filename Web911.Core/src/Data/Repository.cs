/*
 * Keeps, per client ID, an alarm repository, a report repository and a channel connection, and
 * drives the opening and closing of that channel. StartDataClient creates the repositories, opens
 * the channel and blocks until the open callback fires or the configured timeout passes. On
 * success it stores the connection and asks for all alarms; on failure it tears everything down.
 * Channel loss, stop requests and failed starts all go through RemoveClientData, which drops the
 * connection, tells M911ServerInterface to drop its data and deletes the repositories. Incoming
 * messages are parsed by the client's own repositories through ParseMelvanorAlarm and
 * ParseMelvanorReport.
 */
using System;
using System.Collections.Generic;
using ValleVex;
using System.Web.Configuration;
using Web911.Core.Data;
using Web911.Core.Models;
using System.Threading;

namespace Web911.Core.Data
{
    /// <summary>
    /// Per-client channel entry; RemoveClientData sets melvanorClient to null before dropping the
    /// entry.
    /// </summary>
    public class ClientConnection
    {
        public MelvanorClient melvanorClient;
        public String sessionID;
        /// <summary>
        /// StartDataClient sets this to false when it stores the connection.
        /// </summary>
        public Boolean refreshRequestSent;
    }

    /// <summary>
    /// Result of StartDataClient; clientID is the value the open callback passed, and stays null if
    /// the callback never fired.
    /// </summary>
    public class OpenComplete
    {
        public Boolean connected;
        public String clientID;
        public string message;
    }

    /// <summary>
    /// Process-wide store of per-client alarm and report repositories and channel connections. The
    /// dictionaries are plain Dictionary instances; StartDataClient is serialized by a lock, and
    /// the members here that read or change them hold dataLock, as channel callbacks come on
    /// other threads.
    /// </summary>
    public class Repository : Singleton<Repository>
    {
        public Dictionary<String, AlarmRepository> AlarmRepositories { get; private set; }
        public Dictionary<String, ReportRepository> ReportRepositories { get; private set; }
        public Dictionary<String, ClientConnection> ClientConnections { get; private set; }
        /// <summary>
        /// Lets Initialize reject a second call.
        /// </summary>
        private bool _isInitialized = false;
        private object startDataClientLock = new object();
        private object dataLock = new object();

        /// <summary>
        /// Number of seconds StartDataClient waits for the open callback; it is read once, in
        /// Initialize.
        /// </summary>
        private Int32 m_loginTimeout;

        private Repository() { }
        
        /// <summary>
        /// Must run before any other member, because the dictionaries stay null until this point.
        /// </summary>
        public void Initialize(string dataPath)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException("Object is already initialized.");
            }

            if (string.IsNullOrWhiteSpace(dataPath))
            {
                throw new ArgumentNullException("dataPath");
            }

            AlarmRepositories = new Dictionary<String, AlarmRepository>();
            ReportRepositories = new Dictionary<String, ReportRepository>();
            ClientConnections = new Dictionary<String, ClientConnection>();

            // A missing LoginTimeout setting converts to 0, so the later wait returns at once; a
            // non-numeric value throws.
            m_loginTimeout = Convert.ToInt32(WebConfigurationManager.AppSettings["LoginTimeout"]);

            _isInitialized = true;
        }

        #region Secure channel start/stop functions

        /// <summary>
        /// Answers from AlarmRepositories, so a client counts as connected from the moment
        /// StartDataClient creates its repositories, including while the open is still pending,
        /// until they are deleted.
        /// </summary>
        public bool IsClientConnected(String clientID)
        {
            lock (dataLock)
            {
                return (AlarmRepositories.ContainsKey(clientID));
            }
        }

        /// <summary>
        /// Does nothing for an unknown client; otherwise it ends the channel under the given
        /// session and removes all of the client's data.
        /// </summary>
        public void StopDataClient(String clientID, String sessionID)
        {
            lock (dataLock)
            {
                if (ClientConnections.ContainsKey(clientID))
                {
                    ClientConnections[clientID].melvanorClient.EndSecureClientAsync(clientID, sessionID);
                    RemoveClientData(clientID);
                }
            }
        }

        

        /// <summary>
        /// Serialized by startDataClientLock, so two starts never interleave; each call blocks its
        /// caller for up to m_loginTimeout seconds.
        /// </summary>
        public OpenComplete StartDataClient(String clientID, String sessionID)
        {
            lock (startDataClientLock)
            {
                MelvanorClient newClient = new MelvanorClient(clientID);
                // A manual-reset handle stays signalled, so a callback that fires before WaitOne
                // starts still releases the wait.
                EventWaitHandle _wait = new EventWaitHandle(false, EventResetMode.ManualReset);

                Boolean _connected = false;
                String _clientID = null;
                // Kept when the callback never fires, whether because the wait timed out or
                // because OpenSecureClientAsync returned false.
                String _message = "Connection attempt timeout.";

                try
                {
                    // An existing connection, under this or another session, is closed first, so
                    // one client ID holds at most one channel and the Add below finds no entry.
                    lock (dataLock)
                    {
                        if (ClientConnections.ContainsKey(clientID))
                        {    //  LOG OUT FIRST!!
                        
                            Logging.LogDebugMessage("CLIENT {0} - logging in again!", clientID);
                        
                            String oldSession = ClientConnections[clientID].sessionID;
                    
                            if (oldSession != null)
                            {
                                // StopDataClient takes dataLock again; C# locks are reentrant on
                                // the same thread, so this does not deadlock.
                                StopDataClient(clientID, oldSession);
                            }
                        }
                    }
                    
                    // The repositories exist before the channel opens; ParseMelvanorAlarm and
                    // ParseMelvanorReport return null for any client without them.
                    CreateClientRepositories(clientID);

                    if (newClient.OpenSecureClientAsync(clientID, sessionID, (msg, cid, connected) =>
                    {
                        _connected = connected;
                        _clientID = cid;
                        _message = msg;
                        _wait.Set();
                    }))
                    {
                        // The wait's result is not checked; on timeout _connected is still false,
                        // so the failure branch runs.
                        _wait.WaitOne(TimeSpan.FromSeconds(m_loginTimeout));
                    }
                }
                catch (Exception e)
                {
                    Logging.LogErrorMessage("CLIENT {0} - Exception starting data client: {1}", clientID, e.Message);
                    // Replaces the timeout text, so the caller sees the exception's message
                    // instead.
                    _message = e.Message;
                }
                
                if (_connected)
                {
                    Logging.LogWarnMessage("CLIENT {0} - Connected to Mobile-911 Server.", clientID);
                    lock (dataLock)
                    {
                        ClientConnections.Add(clientID, new ClientConnection { melvanorClient = newClient, sessionID = sessionID, refreshRequestSent = false });
                    }
                    // Request all alarms
                    newClient.RequestAllAlarms(clientID);
                }
                else
                {
                    // On failure or timeout every trace of the client is removed, including
                    // repositories created above and the new channel, which is ended so that it
                    // cannot still open later.
                    Logging.LogErrorMessage("CLIENT {0} - Failed to connect to Mobile-911 Server: {1}", clientID, _message);
                    // Something failed, remove all traces of prior attempt.
                    newClient.EndSecureClientAsync(clientID, sessionID);
                    // Called directly because a failed attempt has no ClientConnections entry, and
                    // RemoveClientData only notifies M911ServerInterface when an entry exists.
                    Singleton<Web911.Core.M9Comms.M911ServerInterface>.Instance.RemoveClientData(clientID);
                    RemoveClientData(clientID);
                }
                // Built while startDataClientLock is still held, from whatever values the callback
                // or the catch left.
                return new OpenComplete { connected = _connected, clientID = _clientID, message = _message };
            }
        }

        /// <summary>
        /// Unlike StopDataClient, this does not end the channel; it only removes the stored data.
        /// </summary>
        public void ClientChannelLost(String clientID)
        {
            Logging.LogErrorMessage("CLIENT {0} - Secure channel to Mobile-911 has been lost.", clientID);
            RemoveClientData(clientID);
        }

        /// <summary>
        /// Repositories are deleted even when there is no connection entry, which is how a failed
        /// start loses the repositories created for it.
        /// </summary>
        private void RemoveClientData(String clientID)
        {
            lock (dataLock)
            {
                if (ClientConnections.ContainsKey(clientID))
                {
                    // Clearing the reference first leaves any caller still holding this
                    // ClientConnection with a null client.
                    ClientConnections[clientID].melvanorClient = null;
                    ClientConnections.Remove(clientID);
                    Singleton<Web911.Core.M9Comms.M911ServerInterface>.Instance.RemoveClientData(clientID);
                }
                DeleteClientRepositories(clientID);
            }
        }


        /// <summary>
        /// Only a lost status has any effect: it drops the connection entry but keeps the
        /// repositories and does not notify M911ServerInterface.
        /// </summary>
        public void ClientChannelStatus(String clientID, Boolean connected)
        {
            lock (dataLock)
            {
                if (!connected)
                {
                    if (ClientConnections.ContainsKey(clientID))
                    {
                        ClientConnections.Remove(clientID);
                    }
                }
            }
  
        }
        #endregion

        #region Repository functions

        /// <summary>
        /// Only the alarm dictionary is checked; the report entry is added alongside it, so a
        /// report entry already present under this ID would make Add throw.
        /// </summary>
        public void CreateClientRepositories(String clientID)
        {
            lock (dataLock)
            {
                if (!AlarmRepositories.ContainsKey(clientID))
                {
                    AlarmRepositories.Add(clientID, new AlarmRepository());
                    ReportRepositories.Add(clientID, new ReportRepository());
                }
            }
        }

        /// <summary>
        /// Contents are cleared before removal, so any reference to these repositories held
        /// elsewhere sees them empty; a null ReportConfigItems is skipped.
        /// </summary>
        public void DeleteClientRepositories(String clientID)
        {
            lock (dataLock)
            {
                if (AlarmRepositories.ContainsKey(clientID))
                {
                    AlarmRepositories[clientID].Alarms.Clear();
                    AlarmRepositories.Remove(clientID);
                }

                if (ReportRepositories.ContainsKey(clientID))
                {
                    ReportRepositories[clientID].Reports.Clear();
                    if (ReportRepositories[clientID].ReportConfigItems != null)
                    {
                        ReportRepositories[clientID].ReportConfigItems.Clear();
                    }

                    ReportRepositories.Remove(clientID);
                }
            }

        }


        /// <summary>
        /// Returns null when the client has no alarm repository, for example after its channel was
        /// lost; parsing runs while dataLock is held.
        /// </summary>
        public AlarmModel ParseMelvanorAlarm(string message, String clientID)
        {
            lock (dataLock)
            {
                if (AlarmRepositories.ContainsKey(clientID))
                { 
                    AlarmRepository r = AlarmRepositories[clientID];
                    if (r != null)
                    {
                        return r.ParseMelvanorAlarm(message);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the client has no report repository; parsing runs while dataLock is
        /// held.
        /// </summary>
        public Report ParseMelvanorReport(string message, String clientID)
        {
            lock (dataLock)
            {
                  if (ReportRepositories.ContainsKey(clientID))
                  {
                    ReportRepository r = ReportRepositories[clientID];
                    if (r != null)
                    {
                        return r.ParseMelvanorReport(message);
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Returns the stored session only when it differs from the given one: stored "S1" with
        /// "S2" passed gives "S1", while "S1" passed, or no connection at all, gives null.
        /// </summary>
        public String GetSessionID(String clientID, String sessionID)
        {
        
            lock (dataLock)
            {
                if (ClientConnections.ContainsKey(clientID))
                {
                    if (ClientConnections[clientID].sessionID != sessionID)
                    {
                        return ClientConnections[clientID].sessionID;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Joins the two values with no separator, so "ab" with "c" and "a" with "bc" both give
        /// "abc".
        /// </summary>
        public static string MakeKey(string clientID, string sessionID)
        {
            return string.Format("{0}{1}", clientID, sessionID);
        }
    }

    #endregion

}
