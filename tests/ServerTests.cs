using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Melvanor.Common;
using Melvanor.Common.SQLite;
using Melvanor.Server;
using Xunit;

namespace Melvanor.Tests
{
    /// <summary>
    /// The server's start-up pieces on a temporary settings folder, store and certificate, with
    /// the TLS listener on a free port of 127.0.0.1; started once, in the hosted domain, whose
    /// Web.config holds the bridge client endpoint.
    /// </summary>
    public static class ServerUnderTest
    {
        public static string Folder { get; private set; }
        public static M9SQLiteInterface Store { get; private set; }
        public static MobileClientService Listener { get; private set; }

        static ServerUnderTest()
        {
            Folder = TestFolders.NewServerFolder();
            Process.Start("bash", string.Format("\"{0}\" \"{1}\"", Path.Combine(TestFolders.Output, "make-certificates.sh"), Folder)).WaitForExit();
            TestFolders.LoadSettings(Folder);
            M9ServerConfiguration.WebServerPort = FreePort.Next();

            var diagnostics = new M9StatusAndDiagnostics();
            Store = new M9SQLiteInterface(Path.Combine(Folder, M9ServerConfiguration.SQlitePath), M9ServerConfiguration.SQliteFilename);
            Assert.True(Store.initSQL(diagnostics));
            M9ClientCommunications.InitClientEventManagement(Store, diagnostics);
            Listener = new MobileClientService(Store, diagnostics);
            Assert.True(Listener.StartMobileClientService());
        }

        public static void Start()
        {
            M9SQLiteInterface store = Store;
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
            Stream = new SslStream(m_tcp.GetStream(), false, (sender, certificate, chain, errors) => true);
            Stream.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls, false);
            Stream.ReadTimeout = 20000;
        }

        /// <summary>
        /// Sends one request and returns the next message the server writes.
        /// </summary>
        public string Request(string pathAndQuery)
        {
            byte[] request = Encoding.ASCII.GetBytes("GET " + pathAndQuery + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            Stream.Write(request, 0, request.Length);
            return Read();
        }

        public string Read()
        {
            var buffer = new byte[8192];
            int count = Stream.Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, count);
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
                using (var client = new TestClient(M9ServerConfiguration.WebServerPort))
                {
                    Assert.StartsWith("HTTP/1.1 204 No Content", client.Request("/pingrequest"));
                    Assert.StartsWith("HTTP/1.1 201 Created", client.Request("/registerwithserver?address=phone1&deviceToken=token1&deviceType=Apple"));
                    Assert.StartsWith("HTTP/1.1 400 Bad Request", client.Request("/registerwithserver?address=phone1&deviceType=Apple"));
                    Assert.StartsWith("HTTP/1.1 400 Bad Request", client.Request("/launchmissiles?address=phone1"));
                    Assert.StartsWith("HTTP/1.1 400 Bad Request", client.Request("/requestalarm?address=stranger&type=0"));
                }
                Assert.Equal("token1", M9ClientCommunications.GetDeviceInfo("phone1").deviceToken);
                Assert.True(MobileDeviceAddressManagement.GetMobileDeviceData().ContainsKey("phone1") == false ||
                            MobileDeviceAddressManagement.GetMobileDeviceData()["phone1"].mdd_sendSslStream != null);
            });
        }

        [Fact]
        public void StoredEventsArePurgedByAgeAndTrimmedByCount()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                M9ServerConfiguration.EventMaxQueue = 2;
                M9ServerConfiguration.EventTimeToLive = 60;
                using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(ServerUnderTest.Folder, "M9.s3db")))
                {
                    conn.Open();
                    string minute = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:");
                    string old = DateTime.UtcNow.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss");
                    new System.Data.SQLite.SQLiteCommand(
                        "DELETE FROM M9EventData; INSERT INTO M9EventData (address, dateEntered, command, payload) VALUES " +
                        "('phone2', '" + minute + "01', 'a1', 'p'), ('phone2', '" + minute + "02', 'a2', 'p'), ('phone2', '" + minute + "03', 'a3', 'p'), " +
                        "('phone3', '" + old + "', 'old', 'p')", conn).ExecuteNonQuery();
                }

                M9ClientCommunications.PurgeEvents();

                var events = M9ClientCommunications.GetEventData();
                Assert.False(events.ContainsKey("phone3"));
                Assert.Equal(new[] { "a2", "a3" }, events["phone2"].ConvertAll(e => e.command).ToArray());
            });
        }
    }
}
