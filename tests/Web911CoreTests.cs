/*
 * These tests drive the web app's client library against the running test server. Initialized
 * starts that server and prepares the shared Repository singleton. Connect opens a data client for
 * one ID and waits until its alarm list stops growing. Wait runs one long-poll through EventServer
 * and keeps the response that the callback hands over. The Repository, the server's listener and
 * its device registry are shared by every test, so each test uses its own client ID. Tests that
 * stop the mobile client service start it again in finally, so later tests still find a listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Melvanor.Server;
using ValleVex;
using Web911.Core.Data;
using Web911.Core.Events;
using Web911.Core.M9Comms;
using Web911.Core.Models;
using Xunit;

namespace Melvanor.Tests
{
    /// <summary>
    /// The web app's client of the server (Web911.Core) against the test server and its bridge
    /// stand-in; the server address and timeouts come from the test's .config file.
    /// </summary>
    [Collection("static settings")]
    public class Web911CoreTests
    {
        private static Repository Initialized()
        {
            ServerUnderTest.Start();
            Repository repository = Singleton<Repository>.Instance;
            // The null check on ClientConnections is the marker that Initialize has run, so only
            // the first call in the domain loads the folder. Later calls get the same singleton,
            // which still holds earlier tests' clients.
            if (repository.ClientConnections == null)
            {
                repository.Initialize(ServerUnderTest.Folder);
            }
            return repository;
        }

        private static Repository Connect(string clientID)
        {
            Repository repository = Initialized();
            // The session ID is built as "session-" + clientID, and Wait builds it the same way; a
            // mismatch would give a wait on a session the client never opened.
            OpenComplete open = repository.StartDataClient(clientID, "session-" + clientID);
            Assert.True(open.connected, open.message);
            // Waits up to 20 seconds for A102, so that some alarms are known to have arrived
            // before the loop below starts counting.
            Assert.True(SpinWait.SpinUntil(() => repository.AlarmRepositories[clientID].Find("A102") != null, 20000));
            // The bridge's alarms have all arrived once none has come for a second.
            int count;
            // Each pass reads the count and then sleeps a second, so Connect takes at least one
            // extra second. For example, counts of 2 and then 4 loop again, while 4 and then 4
            // stop.
            do
            {
                count = repository.AlarmRepositories[clientID].Alarms.Count;
                Thread.Sleep(1000);
            }
            while (count != repository.AlarmRepositories[clientID].Alarms.Count);
            return repository;
        }

        /// <summary>
        /// The timeout is passed straight to EventServer. The result is read right after
        /// WaitForNewEvents returns, so it is the callback's RespComplete only if the callback has
        /// run by then, and null otherwise.
        /// </summary>
        private static RespComplete Wait(string clientID, string eventType, int timeout, CancellationToken token)
        {
            RespComplete result = null;
            new EventServer(timeout).WaitForNewEvents(clientID, "session-" + clientID, eventType, token, obj => result = (RespComplete)obj);
            return result;
        }

        [Fact]
        public void DataClientRegistersAsMobileViewAndGetsTheAlarms()
        {
            HostedDomain.Run(() =>
            {
                Repository repository = Connect("web1");
                // The server's device registry must list the client under its ID with the web
                // platform type.
                Assert.Equal(MobileClientService.PLATFORM_WEB911, M9ClientCommunications.GetDeviceInfo("web1").deviceType);
                AlarmModel alarm = repository.AlarmRepositories["web1"].Find("A100");
                Assert.Equal("Tank 1 level high", alarm.Description);
                Assert.True(alarm.Active);

                RespComplete first = Wait("web1", EventServer.ALARM_EVENT, 5, CancellationToken.None);
                Assert.Equal("alarm", first.respType);
                Assert.Contains((System.Collections.Generic.List<AlarmModel>)first.resp, a => a.Id == "A100");
            });
        }

        [Fact]
        public void NewAlarmCompletesAWaitingSubscription()
        {
            HostedDomain.Run(() =>
            {
                Connect("web2");
                // The one-second wait is discarded. It takes whatever the subscription already has
                // pending, so the next wait can only complete on A600.
                Wait("web2", EventServer.ALARM_EVENT, 1, CancellationToken.None);
                Task<RespComplete> waiting = Task.Run(() => Wait("web2", EventServer.ALARM_EVENT, 20, CancellationToken.None));
                // Gives the background wait time to subscribe before the bridge reports the new
                // alarm.
                Thread.Sleep(1000);
                // The line goes to the bridge process's standard input. The description carries
                // non-ASCII letters, which must reach AlarmModel.Description unchanged.
                ServerUnderTest.Bridge.StandardInput.WriteLine("add A600 Kompressor Übertemperatur");

                // Blocks until the background wait completes, at most its 20 seconds.
                RespComplete result = waiting.Result;
                Assert.Equal("alarm", result.respType);
                Assert.Equal("Kompressor Übertemperatur", ((System.Collections.Generic.List<AlarmModel>)result.resp).Single(a => a.Id == "A600").Description);
            });
        }

        [Fact]
        public void AcknowledgementReachesTheBridgeAndComesBackAcknowledged()
        {
            HostedDomain.Run(() =>
            {
                Repository repository = Connect("web3");
                // An ID the repository doesn't know is refused locally with false.
                Assert.False(repository.AlarmRepositories["web3"].AcknowledgeAlarm("NOPE", "c1", "web3"));
                Assert.True(repository.AlarmRepositories["web3"].AcknowledgeAlarm("A100", "c1", "web3"));
                // The acknowledgement must show in the server's output as a RequestAck carrying
                // the client ID, alarm ID and code.
                ServerUnderTest.AssertPrinted("AlarmBridge: <- RequestAck web3 A100 c1");
                Assert.True(SpinWait.SpinUntil(() => repository.AlarmRepositories["web3"].Find("A100").Acked, 20000));
            });
        }

        [Fact]
        public void ReportItemsArriveForTheCurrentReport()
        {
            HostedDomain.Run(() =>
            {
                Repository repository = Connect("web4");
                // The current report number is set before the request, so the report's items are
                // stored under number 2.
                repository.ReportRepositories["web4"].CurrentReportNumber = 2;
                repository.ClientConnections["web4"].melvanorClient.RequestReport(2, "web4");
                // Report 2 from the bridge has three items, and the wait lasts until all three are
                // stored.
                Assert.True(SpinWait.SpinUntil(() => repository.ReportRepositories["web4"].GetReport(2).Count == 3, 20000));

                RespComplete result = Wait("web4", EventServer.REPORT_EVENT, 5, CancellationToken.None);
                Assert.Equal("report", result.respType);
                Assert.Equal("Shift A: 3 alarms", ((ReportItemList)result.resp).ReportItems.First(i => i.ItemNumber == 0).Body);
            });
        }

        [Fact]
        public void SubscriptionTimesOutOrIsCancelled()
        {
            HostedDomain.Run(() =>
            {
                Connect("web5");
                // Takes the pending alarms first, so the next one-second wait has nothing to
                // return and must time out.
                Wait("web5", EventServer.ALARM_EVENT, 1, CancellationToken.None);
                Assert.Equal("timeout", Wait("web5", EventServer.ALARM_EVENT, 1, CancellationToken.None).respType);
                // A token created already cancelled gives a cancellation answer, not a timeout.
                Assert.Equal("cancellation", Wait("web5", EventServer.ALARM_EVENT, 20, new CancellationToken(true)).respType);
            });
        }

        [Fact]
        public void StoppedClientUnregisters()
        {
            HostedDomain.Run(() =>
            {
                Repository repository = Connect("web6");
                repository.StopDataClient("web6", "session-web6");
                Assert.False(repository.IsClientConnected("web6"));
                // Unregistering reaches the server asynchronously, so the registry is polled until
                // the device is gone.
                Assert.True(SpinWait.SpinUntil(() => M9ClientCommunications.GetDeviceInfo("web6") == null, 20000));
            });
        }

        [Fact]
        public void DataClientThatTimesOutClosesItsConnection()
        {
            HostedDomain.Run(() =>
            {
                Repository repository = Initialized();
                // Frees the service's port, so the silent listener below can bind to it and accept
                // without ever answering.
                ServerUnderTest.Listener.StopMobileClientService();
                var silent = new TcpListener(IPAddress.Loopback, ServerUnderTest.Port);
                silent.Start();
                try
                {
                    // The accept is started before StartDataClient, so the client's connection is
                    // taken while the client waits for a reply.
                    Task<Socket> accepted = silent.AcceptSocketAsync();
                    Assert.False(repository.StartDataClient("web9", "session-web9").connected);
                    Socket socket = accepted.Result;
                    // The client's hello, then the end of the stream; an open channel times out.
                    socket.ReceiveTimeout = 5000;
                    var buffer = new byte[4096];
                    // Receive returns 0 only when the client closes its end. If the client keeps
                    // the channel open, the 5-second receive timeout throws and the test fails.
                    while (socket.Receive(buffer) > 0)
                    {
                    }
                }
                finally
                {
                    // The silent listener must release the port before the service can bind it
                    // again.
                    silent.Stop();
                    Assert.True(ServerUnderTest.Listener.StartMobileClientService());
                }
            });
        }

        [Fact]
        public void DataClientStartsAgainUnderTheSameSession()
        {
            HostedDomain.Run(() =>
            {
                Repository repository = Connect("web8");
                // Starting a second time with the same client and session must connect again and
                // still deliver the alarms.
                OpenComplete open = repository.StartDataClient("web8", "session-web8");
                Assert.True(open.connected, open.message);
                Assert.True(SpinWait.SpinUntil(() => repository.AlarmRepositories["web8"].Find("A100") != null, 20000));
            });
        }

        [Fact]
        public void DefaultClientTakesTls12AndSendsAPlainRequestLine()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                // Port 0 lets the system pick a free port. The client is given the endpoint the
                // listener actually bound.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var results = new BlockingCollection<SecureConnectionResults>();
                // The first callback posts each connection result to the collection, and the
                // second accepts any server certificate, including the test one.
                new SecureStreamClient((sender, r) => results.Add(r), (sender, c, chain, errors) => true)
                    .BeginConnection("127.0.0.1", (IPEndPoint)listener.LocalEndpoint, "s1", new TcpClient());
                // Blocks until BeginConnection's TCP connection arrives.
                using (var server = new SslStream(listener.AcceptTcpClient().GetStream()))
                {
                    // The listener offers TLS 1.0 as well; the client must take 1.2.
                    server.AuthenticateAsServer(new X509Certificate2(Path.Combine(ServerUnderTest.Folder, "pushproxyclient.pfx"), ""), false, SslProtocols.Tls | SslProtocols.Tls12, false);
                    Assert.Equal(SslProtocols.Tls12, server.SslProtocol);
                    // Take blocks until the client reports its finished connection, and then the
                    // request goes out on that secure stream.
                    Singleton<M911SendInterface>.Instance.SendRequestToServer(results.Take().SecureStream, "/RequestAlarm?address=web9&type=0");
                    // The first line the server reads must be a plain HTTP/1.1 GET request line
                    // with the path and query unchanged.
                    Assert.Equal("GET /RequestAlarm?address=web9&type=0 HTTP/1.1", new StreamReader(server).ReadLine());
                }
                listener.Stop();
            });
        }

        [Fact]
        public void DataClientFailsWithItsMessageWhenNoServerListens()
        {
            HostedDomain.Run(() =>
            {
                Repository repository = Initialized();
                ServerUnderTest.Listener.StopMobileClientService();
                try
                {
                    OpenComplete open = repository.StartDataClient("web7", "session-web7");
                    Assert.False(open.connected);
                    // The failure message must carry the socket's refusal, matched
                    // case-insensitively.
                    Assert.Contains("refused", open.message, StringComparison.OrdinalIgnoreCase);
                    // A failed start must not leave the client counted as connected.
                    Assert.False(repository.IsClientConnected("web7"));
                }
                finally
                {
                    Assert.True(ServerUnderTest.Listener.StartMobileClientService());
                }
            });
        }
    }
}
