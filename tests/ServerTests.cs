using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Linq;
using System.Text;
using System.Threading;
using Melvanor.Common;
using Melvanor.Common.SQLite;
using Melvanor.Server;
using Xunit;

namespace Melvanor.Tests
{
    /// <summary>
    /// The server's start-up pieces on a temporary settings folder, store and certificate, started
    /// once in the hosted domain (whose Web.config, the test's .config file, holds the WCF
    /// endpoints), with the alarm bridge and two push proxy stand-ins as processes. Everything
    /// uses the test ports of the test's .config file, so a running server does not collide.
    /// </summary>
    public static class ServerUnderTest
    {
        public const int BRIDGE_PORT = 59310;
        public static readonly int[] PROXY_PORTS = { 59320, 59321 };

        public static string Folder { get; private set; }
        public static M9SQLiteInterface Store { get; private set; }
        public static MobileClientService Listener { get; private set; }
        public static int Port { get; private set; }
        public static Process Bridge { get; private set; }
        public static Process[] Proxies { get; private set; }

        static ServerUnderTest()
        {
            // Under Mono every open SslStream read holds a pool thread; with the server and its
            // clients in one process the pool would otherwise grow too slowly and stall them.
            ThreadPool.SetMinThreads(200, 200);
            Folder = TestFolders.NewServerFolder();
            // The listener's certificate goes beside the settings, the push proxy client's beside
            // the program (here the hosted domain's folder).
            foreach (string folder in new[] { Folder, AppDomain.CurrentDomain.BaseDirectory })
            {
                // bash runs make-certificates.sh with the folder as its argument; WaitForExit
                // makes sure the certificate files exist before settings are loaded and the
                // listener starts.
                Process.Start("bash", string.Format("\"{0}\" \"{1}\"", Path.Combine(TestFolders.Output, "make-certificates.sh"), folder)).WaitForExit();
            }
            // Settings are loaded from the new folder before the writes below, then loaded again
            // after them so the static values reflect what was written.
            TestFolders.LoadSettings(Folder);
            // The port is read from the test's .config and saved as the web server port; tests
            // connect to this same value.
            Port = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MelvanorServerPort"]);
            Assert.True(new M9ServerConfiguration().setConfigItem("webServer", "webServerPort", Port.ToString(), "Port Number"));
            Assert.True(M9ServerConfiguration.WriteObjectToXMLFile("win911Bridge", new BridgeConfiguration { UseDiscovery = false, Addresses = { new AddressConfiguration("127.0.0.1", BRIDGE_PORT) } }));
            Assert.True(M9ServerConfiguration.WriteObjectToXMLFile("pushProxyServers", PROXY_PORTS.Select(p => new PushProxyServer { ppsIPAddress = "127.0.0.1", ppsPort = p }).ToList()));
            TestFolders.LoadSettings(Folder);

            Bridge = StartStandIn("AlarmBridge", "", config => config.Replace(":59110/", ":" + BRIDGE_PORT + "/").Replace(":59100/", ":59300/"));
            Proxies = PROXY_PORTS.Select(p => StartStandIn("PushProxy", p.ToString(), config => config)).ToArray();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => { Bridge.Kill(); Array.ForEach(Proxies, p => p.Kill()); };
            Thread.Sleep(3000);

            var diagnostics = new M9StatusAndDiagnostics();
            // The store opens the database under the configured SQLite path inside Folder, and
            // initSQL must succeed before client event management and the listener are given it.
            Store = new M9SQLiteInterface(Path.Combine(Folder, M9ServerConfiguration.SQlitePath), M9ServerConfiguration.SQliteFilename);
            Assert.True(Store.initSQL(diagnostics));
            M9ClientCommunications.InitClientEventManagement(Store, diagnostics);
            Assert.True(SasamatService.StartSasamatService(diagnostics));
            Listener = new MobileClientService(Store, diagnostics);
            Assert.True(Listener.StartMobileClientService());
        }

        /// <summary>
        /// Runs a copy of a stand-in's build output with its .config file changed, reading
        /// commands from the test.
        /// </summary>
        private static Process StartStandIn(string name, string arguments, Func<string, string> changeConfig)
        {
            string built = Path.GetFullPath(Path.Combine(TestFolders.Output, "../../../../stubs", name, "bin/Debug/net48"));
            // The copy is named by name plus arguments, for example "AlarmBridge" and
            // "PushProxy59320", so the two proxies each get their own folder and config.
            string copy = Path.Combine(Folder, name + arguments);
            Directory.CreateDirectory(copy);
            foreach (string file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            }
            string config = Path.Combine(copy, name + ".exe.config");
            File.WriteAllText(config, changeConfig(File.ReadAllText(config)));
            // Input is redirected so the test can write commands, and output so each printed line
            // can be captured.
            var info = new ProcessStartInfo("mono", name + ".exe " + arguments)
            {
                WorkingDirectory = copy, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            Process process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => Output.Add(name + arguments + ": " + e.Data);
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// What the stand-ins printed, such as each push a proxy received.
        /// </summary>
        public static readonly System.Collections.Concurrent.ConcurrentQueue<string> Printed = new System.Collections.Concurrent.ConcurrentQueue<string>();

        private static class Output
        {
            public static void Add(string line)
            {
                Printed.Enqueue(line);
            }
        }

        /// <summary>
        /// Starts the server on first use; every call points the store's shared connection string
        /// back at the server's database, which other tests' stores move.
        /// </summary>
        public static void Start()
        {
            // Reading Folder runs the static constructor on the first call, so the whole setup
            // happens once, in whichever test comes first; the new store object itself is not
            // kept.
            new M9SQLiteInterface(Path.Combine(Folder, M9ServerConfiguration.SQlitePath), M9ServerConfiguration.SQliteFilename);
        }

        /// <summary>
        /// Waits (20 seconds unless told) for a stand-in to print a line holding the text.
        /// </summary>
        public static void AssertPrinted(string text, int seconds = 20)
        {
            // Polls every 100 ms: with the default 20 seconds that is at most 200 checks, stopping
            // as soon as a line holds the text.
            for (int i = 0; i < seconds * 10 && !Printed.Any(l => l.Contains(text)); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Printed.Any(l => l.Contains(text)), "Not printed: " + text + "\n" + string.Join("\n", Printed));
        }
    }

    /// <summary>
    /// A mobile client: one TLS connection that sends requests and reads what the server writes.
    /// </summary>
    public class TestClient : IDisposable
    {
        private readonly TcpClient m_tcp;
        public SslStream Stream { get; private set; }

        public TestClient(int port)
        {
            m_tcp = new TcpClient("127.0.0.1", port);
            // The callback returns true for every certificate, so the one made by
            // make-certificates.sh is accepted without a trusted chain.
            Stream = new SslStream(m_tcp.GetStream(), false, (sender, certificate, chain, errors) => true);
            // Only TLS 1.2 is offered, with no client certificate and no revocation check.
            Stream.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls12, false);
            // A read that gets no reply fails with an IOException after 45 seconds instead of
            // blocking the test forever.
            Stream.ReadTimeout = 45000;
        }

        /// <summary>
        /// Sends one request and returns the next message the server writes.
        /// </summary>
        public string Request(string pathAndQuery)
        {
            byte[] request = Encoding.ASCII.GetBytes("GET " + pathAndQuery + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            Stream.Write(request, 0, request.Length);
            // Returns what a single Read brings, which can be less than a whole reply; ReadUntil
            // covers replies that arrive in parts.
            return Read();
        }

        public string Read()
        {
            var buffer = new byte[8192];
            // One read of at most 8192 bytes; a closed connection reads 0 bytes and so gives an
            // empty string.
            int count = Stream.Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, count);
        }

        /// <summary>
        /// Sends a request (when one is given) and reads until what arrived holds every text.
        /// </summary>
        public string ReadUntil(string request, params string[] texts)
        {
            if (request != null)
            {
                byte[] bytes = Encoding.ASCII.GetBytes("GET " + request + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                Stream.Write(bytes, 0, bytes.Length);
            }
            var received = new StringBuilder();
            // Each read is appended and the whole text checked again, so a text split across reads
            // still matches; with no texts given, nothing is read and an empty string comes back.
            while (!texts.All(t => received.ToString().Contains(t)))
            {
                received.Append(Read());
            }
            return received.ToString();
        }

        public void Dispose()
        {
            m_tcp.Close();
        }
    }

    [Collection("static settings")]
    public class ServerTests
    {
        [Fact]
        public void ClientPingsRegistersAndIsKnown()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    // On one connection: a ping gives 204 and a full registration 201. A
                    // registration without deviceToken, an unknown command and a request for an
                    // address never registered each give 400. A second address on the same
                    // connection gives 201.
                    Assert.StartsWith("HTTP/1.1 204 No Content", client.Request("/pingrequest"));
                    Assert.StartsWith("HTTP/1.1 201 Created", client.Request("/registerwithserver?address=phone1&deviceToken=token1&deviceType=Apple"));
                    Assert.StartsWith("HTTP/1.1 400 Bad Request", client.Request("/registerwithserver?address=phone1&deviceType=Apple"));
                    Assert.StartsWith("HTTP/1.1 400 Bad Request", client.Request("/launchmissiles?address=phone1"));
                    Assert.StartsWith("HTTP/1.1 400 Bad Request", client.Request("/requestalarm?address=stranger&type=0"));
                    Assert.StartsWith("HTTP/1.1 201 Created", client.Request("/registerwithserver?address=phone1b&deviceToken=token1b&deviceType=Apple"));
                }
                // The device info outlives the connection; only the live address entries go away
                // once it closes.
                Assert.Equal("token1", M9ClientCommunications.GetDeviceInfo("phone1").deviceToken);
                // The closed connection stood under both addresses; neither is left.
                Func<bool> left = () => new[] { "phone1", "phone1b" }.Any(MobileDeviceAddressManagement.GetMobileDeviceData().ContainsKey);
                // Those entries are removed some time after the close, so this polls for up to 10
                // seconds (100 × 100 ms).
                for (int i = 0; i < 100 && left(); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.False(left());
            });
        }

        [Fact]
        public void FirstLinesWithoutASecondPartAreRefused()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    // Each fragment is written alone, followed by a half-second pause, and a
                    // single Read afterwards takes whatever reply came back.
                    foreach (string line in new[] { "HTTP/1.1", "GET" })
                    {
                        byte[] request = Encoding.ASCII.GetBytes(line + "\r\n\r\n");
                        client.Stream.Write(request, 0, request.Length);
                        Thread.Sleep(500);
                    }
                    // The version line alone gets no answer; the GET alone gets a 400.
                    Assert.StartsWith("HTTP/1.1 400 Bad Request", client.Read());
                }
            });
        }

        [Fact]
        public void AClientCannotActOrUnregisterUnderAnotherClientsAddress()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var owner = new TestClient(ServerUnderTest.Port))
                using (var other = new TestClient(ServerUnderTest.Port))
                {
                    // Each connection first registers its own address, so the refusals below come
                    // from the address belonging to the other connection, not from the address
                    // being unknown.
                    owner.Request("/registerwithserver?address=owner1&deviceToken=tokenO1&deviceType=MobileView");
                    other.Request("/registerwithserver?address=other1&deviceToken=tokenO2&deviceType=MobileView");
                    Assert.StartsWith("HTTP/1.1 400", other.Request("/requestalarm?address=owner1&type=0"));
                    Assert.StartsWith("HTTP/1.1 400", other.Request("/unregisterwithserver?address=owner1"));
                    Assert.NotNull(M9ClientCommunications.GetDeviceInfo("owner1"));
                }
            });
        }

        [Fact]
        public void APushRefusedForItsDataIsNotSentAgain()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                // A proxy that answers every push with the refusal's status text on a 200.
                var proxy = new System.Net.HttpListener();
                proxy.Prefixes.Add("http://127.0.0.1:59322/");
                proxy.Start();
                int pushes = 0;
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (proxy.IsListening)
                    {
                        // Each request is counted and answered with the default 200 status,
                        // carrying the failed-push status text as its description.
                        var context = proxy.GetContext();
                        // Interlocked is used because the count is written on the task's thread
                        // and read by the test.
                        Interlocked.Increment(ref pushes);
                        context.Response.StatusDescription = M9PushNotification.Description(M9PushNotification.PROTOCOL_STATUS_PUSH_FAILED);
                        context.Response.Close();
                    }
                });
                // Every configured proxy entry now points at this listener, so a resend through
                // either entry would raise the count above 1.
                M9ServerConfiguration.PushProxyServers.ForEach(p => p.ppsPort = 59322);
                try
                {
                    M9ClientCommunications.AddDeviceInfo("phone9", "token9", "Apple");
                    // The send runs on a task, so a hang shows as the 10-second Wait returning
                    // false instead of blocking the test.
                    var push = System.Threading.Tasks.Task.Run(() => ValleVex.Singleton<M9ClientCommunications>.Instance.SendResponseToMobileClient("phone9", "/sendalarmmessage", "{}", "Fan 2 stopped", true));
                    Assert.True(push.Wait(10000));
                    Assert.Equal(1, pushes);
                }
                finally
                {
                    for (int i = 0; i < ServerUnderTest.PROXY_PORTS.Length; i++)
                    {
                        M9ServerConfiguration.PushProxyServers[i].ppsPort = ServerUnderTest.PROXY_PORTS[i];
                    }
                    proxy.Stop();
                }
            });
        }

        [Fact]
        public void StoredEventsArePurgedByAgeAndTrimmedByCount()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                // Keeps at most two stored events per address, with a time to live of 60.
                M9ServerConfiguration.EventMaxQueue = 2;
                M9ServerConfiguration.EventTimeToLive = 60;
                using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(ServerUnderTest.Folder, "M9.s3db")))
                {
                    conn.Open();
                    // Rows dated 30 minutes ahead stay inside the time to live. The prefix ends at
                    // the minute so that seconds 01, 02 and 03 can be appended, making a1 the
                    // oldest row and a3 the newest.
                    string minute = DateTime.UtcNow.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:");
                    string old = DateTime.UtcNow.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss");
                    new System.Data.SQLite.SQLiteCommand(
                        "DELETE FROM M9EventData; INSERT INTO M9EventData (address, dateEntered, command, payload) VALUES " +
                        "('phone2', '" + minute + "01', 'a1', 'p'), ('phone2', '" + minute + "02', 'a2', 'p'), ('phone2', '" + minute + "03', 'a3', 'p'), " +
                        "('phone3', '" + old + "', 'old', 'p')", conn).ExecuteNonQuery();
                }

                // One purge both drops the two-hour-old row and trims each address to
                // EventMaxQueue rows.
                M9ClientCommunications.PurgeEvents();

                var events = M9ClientCommunications.GetEventData();
                Assert.False(events.ContainsKey("phone3"));
                // Trimming kept the two newest rows and dropped a1.
                Assert.Equal(new[] { "a2", "a3" }, events["phone2"].ConvertAll(e => e.command).ToArray());
            });
        }
    }
}
