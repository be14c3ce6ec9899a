/*
 * Checks the server's settings loading and saving, its SQLite store, and the choice and calling of
 * bridge endpoints. The settings are static, so the settings and store tests share the "static
 * settings" collection and run one at a time. Before any settings test,
 * TestFolders.NewServerFolder copies the shipped settings file into a fresh temporary folder and
 * TestFolders.LoadSettings points ServerInstallPath there and reads it. A test that writes
 * settings then calls LoadSettings again on the same folder to prove what reached the file. The
 * endpoint tests use TestDiscoverer, which takes its endpoints from a given address list rather
 * than from network discovery.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.Xml;
using Melvanor.Common;
using Melvanor.Common.SQLite;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.MessageData;
using Xunit;

namespace Melvanor.Tests
{
    /// <summary>
    /// Tests that change the static settings or the static store path run one at a time.
    /// </summary>
    [CollectionDefinition("static settings", DisableParallelization = true)]
    public class StaticSettingsCollection { }

    /// <summary>
    /// Folder helpers shared by these tests and the flow tests, which may run inside the ASP.NET
    /// domain.
    /// </summary>
    public static class TestFolders
    {
        /// <summary>
        /// The test's build output, also from inside the hosted domain.
        /// </summary>
        public static string Output
        {
            // Inside the ASP.NET domain the base directory is the host folder, not the build
            // output, so the value that HostedDomain.SetTestOutput set there is used. In the test
            // runner's own domain TestOutput stays null and the base directory is already the
            // build output.
            get { return HostedDomain.TestOutput ?? AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// A new folder holding a copy of the server's shipped settings file.
        /// </summary>
        public static string NewServerFolder()
        {
            // A new GUID in "N" form (32 hex digits, no hyphens) gives every call its own folder,
            // so a test that writes settings never changes another test's file.
            string dir = Path.Combine(Path.GetTempPath(), "m9test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // File.Copy throws if the settings file is not in the build output, which stops the
            // test before any settings are read.
            File.Copy(Path.Combine(Output, M9ServerConfiguration.CONFIGURATION_FILENAME),
                      Path.Combine(dir, M9ServerConfiguration.CONFIGURATION_FILENAME));
            return dir;
        }

        /// <summary>
        /// ServerInstallPath must be set before InitializeServerConfiguration, which reads the
        /// settings file from that folder into the static properties. The assertion makes a failed
        /// load fail the calling test at once.
        /// </summary>
        public static void LoadSettings(string dir)
        {
            M9ServerConfiguration.ServerInstallPath = dir;
            Assert.True(new M9ServerConfiguration().InitializeServerConfiguration(new M9StatusAndDiagnostics(), true));
        }
    }

    [Collection("static settings")]
    public class ServerConfigurationTests
    {
        [Fact]
        public void ShippedSettingsPointAtThisMachine()
        {
            // The shipped file points the web server, the single bridge address and both push
            // proxies at the loopback address, with bridge discovery off.
            TestFolders.LoadSettings(TestFolders.NewServerFolder());

            Assert.Equal("127.0.0.1", M9ServerConfiguration.WebServerIPAddress);
            Assert.False(M9ServerConfiguration.BridgeConfiguration.UseDiscovery);
            Assert.Equal("127.0.0.1", M9ServerConfiguration.BridgeConfiguration.Addresses[0].Host);
            Assert.Equal(2, M9ServerConfiguration.PushProxyServers.Count);
            Assert.Equal("127.0.0.1", M9ServerConfiguration.PushProxyServers[0].ppsIPAddress);
            // Loading copies the LogDiagnostics setting into the diagnostics class's static flag.
            Assert.Equal(M9ServerConfiguration.LogDiagnostics, M9StatusAndDiagnostics.LogDiagnostics);
        }

        [Fact]
        public void MissingSettingsFileFailsStartUp()
        {
            // The folder is never created, so no settings file can be found and initialization
            // returns false instead of throwing.
            M9ServerConfiguration.ServerInstallPath = Path.Combine(Path.GetTempPath(), "m9-missing-" + Guid.NewGuid().ToString("N"));
            Assert.False(new M9ServerConfiguration().InitializeServerConfiguration(new M9StatusAndDiagnostics(), true));
        }

        [Fact]
        public void ValidItemsAreSavedAndInvalidOnesRefused()
        {
            string dir = TestFolders.NewServerFolder();
            TestFolders.LoadSettings(dir);
            var configuration = new M9ServerConfiguration();

            // Each call names the section, the key, the new value and a label. Only accepted
            // values are written to the settings file.
            Assert.True(configuration.setConfigItem("webServer", "webServerPort", "60123", "Port Number"));
            Assert.True(configuration.setConfigItem("webServer", "webServerIPAddress", "localhost", "IP Address"));
            Assert.True(configuration.setConfigItem("eventData", "eventMaxQueue", "7", "Max Events"));
            // 70000 is above the highest TCP port, 65535, so the port is refused.
            Assert.False(configuration.setConfigItem("webServer", "webServerPort", "70000", "Port Number"));
            // Names under the reserved .invalid domain never resolve, so the address check fails.
            Assert.False(configuration.setConfigItem("webServer", "webServerIPAddress", "no-such-host.invalid", "IP Address"));
            // A time to live that is not a number is refused, and so is a purge interval of 0 on
            // the next line.
            Assert.False(configuration.setConfigItem("eventData", "eventTimeToLive", "soon", "Time to Live"));
            Assert.False(configuration.setConfigItem("eventData", "eventPurgeInterval", "0", "Purge Interval"));

            // Reading the same folder again shows the three accepted values in the file, and the
            // shipped values (time to live 60, purge interval 5) where an item was refused.
            TestFolders.LoadSettings(dir);
            Assert.Equal(60123, M9ServerConfiguration.WebServerPort);
            Assert.Equal("localhost", M9ServerConfiguration.WebServerIPAddress);
            Assert.Equal(7, M9ServerConfiguration.EventMaxQueue);
            Assert.Equal(60, M9ServerConfiguration.EventTimeToLive);
            Assert.Equal(5, M9ServerConfiguration.EventPurgeInterval);
        }

        [Fact]
        public void BridgeConfigurationIsWrittenBack()
        {
            string dir = TestFolders.NewServerFolder();
            TestFolders.LoadSettings(dir);
            // Only the in-memory bridge settings change here. WriteObjectToXMLFile then writes
            // them into the file's "win911Bridge" section.
            M9ServerConfiguration.BridgeConfiguration.UseDiscovery = true;
            M9ServerConfiguration.BridgeConfiguration.Addresses.Add(new AddressConfiguration("bridge2", 59119));

            Assert.True(M9ServerConfiguration.WriteObjectToXMLFile("win911Bridge", M9ServerConfiguration.BridgeConfiguration));

            TestFolders.LoadSettings(dir);
            Assert.True(M9ServerConfiguration.BridgeConfiguration.UseDiscovery);
            // The shipped address stays first and the added one follows it. The web server port
            // still holds its shipped value, 59111, so writing one section leaves the others as
            // they were.
            Assert.Equal(new[] { "127.0.0.1:59110", "bridge2:59119" },
                         M9ServerConfiguration.BridgeConfiguration.Addresses.Select(a => a.Host + ":" + a.Port));
            Assert.Equal(59111, M9ServerConfiguration.WebServerPort);
        }

        [Fact]
        public void AddressesAndHostNamesAreResolved()
        {
            IPAddress address;
            Assert.Equal("OK", M9ServerConfiguration.ValidateIPAddressHostName("127.0.0.1", out address));
            Assert.Equal(IPAddress.Loopback, address);
            Assert.Equal("OK", M9ServerConfiguration.ValidateIPAddressHostName("localhost", out address));
            Assert.NotEqual("OK", M9ServerConfiguration.ValidateIPAddressHostName("no-such-host.invalid", out address));
            // An empty name is refused as well.
            Assert.NotEqual("OK", M9ServerConfiguration.ValidateIPAddressHostName("", out address));
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and a new
    /// M9.s3db file. initSQL must return true before the store's other methods are used.
    /// </summary>
    [Collection("static settings")]
    public class SQLiteStoreTests
    {
        private readonly string m_dir;
        private readonly M9SQLiteInterface m_store;

        public SQLiteStoreTests()
        {
            m_dir = TestFolders.NewServerFolder();
            m_store = new M9SQLiteInterface(m_dir, "M9.s3db");
            Assert.True(m_store.initSQL(new M9StatusAndDiagnostics()));
        }

        /// <summary>
        /// Writes a row straight into M9EventData so the test can choose dateEntered, which
        /// AddEventData does not take. Parameters carry the values, and every row gets the same
        /// payload.
        /// </summary>
        private void AddEvent(string address, string command, string dateEntered)
        {
            using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(m_dir, "M9.s3db")))
            {
                conn.Open();
                var cmd = new SQLiteCommand("INSERT INTO M9EventData (address, dateEntered, command, payload) VALUES (@address, @date, @command, 'p')", conn);
                cmd.Parameters.AddWithValue("@address", address);
                cmd.Parameters.AddWithValue("@date", dateEntered);
                cmd.Parameters.AddWithValue("@command", command);
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void DevicesAreInsertedReplacedAndRemoved()
        {
            // A second insert for the same code replaces the first row rather than adding a row,
            // so two devices remain and code1 has token2.
            Assert.True(m_store.InsertOrReplaceDeviceInfo("code1", new deviceInfo("Apple", "token1")));
            Assert.True(m_store.InsertOrReplaceDeviceInfo("code1", new deviceInfo("Android", "token2", "siren")));
            Assert.True(m_store.InsertOrReplaceDeviceInfo("code2", new deviceInfo("MobileView", "code2")));

            Dictionary<string, deviceInfo> devices = m_store.GetDeviceInfo();
            Assert.Equal(2, devices.Count);
            Assert.Equal("token2", devices["code1"].deviceToken);
            Assert.Equal("siren", m_store.GetDeviceInfo("code1").notificationSound);
            // A device saved without a sound reads back with "default".
            Assert.Equal("default", m_store.GetDeviceInfo("code2").notificationSound);

            Assert.True(m_store.RemoveDeviceInfo("code1"));
            // After a removal, the single-device lookup returns null. After ClearDeviceInfo, the
            // dictionary lookup returns an empty dictionary.
            Assert.Null(m_store.GetDeviceInfo("code1"));
            Assert.True(m_store.ClearDeviceInfo());
            Assert.Empty(m_store.GetDeviceInfo());
        }

        [Fact]
        public void EventQueueIsTrimmedByCountAndByAge()
        {
            // The current UTC minute, with seconds added below, gives five rows in one minute:
            // alarm0 at :00, alarm1 and alarm2 at :01, alarm3 at :03 and alarm4 at :04.
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:");
            // alarm1 and alarm2 share a second.
            int[] seconds = { 0, 1, 1, 3, 4 };
            for (int i = 0; i < 5; i++)
            {
                AddEvent("code1", "alarm" + i, now + seconds[i].ToString("00"));
            }
            // A row three hours old, under another address, for the age trim.
            AddEvent("code2", "old", DateTime.UtcNow.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss"));

            // Keeping three of code1's five rows drops alarm0 and alarm1. Of the two rows with the
            // same time, the one added later, alarm2, stays. The commands are sorted before
            // comparing, so the order in which rows are returned is not checked.
            Assert.True(m_store.RemoveExcessEventData("code1", 3));
            Assert.Equal(new[] { "alarm2", "alarm3", "alarm4" }, m_store.GetEventData("code1").Select(e => e.command).OrderBy(c => c));
            // The newest row, alarm4 at :04, is the last event. code2's row is untouched by a trim
            // that names code1.
            Assert.Equal("alarm4", m_store.GetLastEventData("code1").command);
            Assert.Single(m_store.GetEventData("code2"));

            // With a limit of 60, the three-hour-old row is removed and the rows from the current
            // minute stay.
            Assert.True(m_store.RemoveOldEventData(60));
            Assert.Empty(m_store.GetEventData("code2"));
            Assert.Equal(3, m_store.GetEventData("code1").Count);
        }

        [Fact]
        public void EventSummariesCountPerAddress()
        {
            // Two events for code1 and one for code2, so the summary maps each address to its row
            // count.
            Assert.True(m_store.AddEventData("code1", new EventData("sendalarmmessage", "{}")));
            Assert.True(m_store.AddEventData("code1", new EventData("sendalarmmessage", "{}")));
            Assert.True(m_store.AddEventData("code2", new EventData("senderrormessage", "{}")));

            Assert.Equal(new Dictionary<string, int> { { "code1", 2 }, { "code2", 1 } }, m_store.GetEventDataSummary());
            Assert.Equal(2, m_store.GetAllEventData()["code1"].Count);

            // Removing by address drops all of code1's rows, leaving only code2 in the summary.
            Assert.True(m_store.RemoveEventData("code1"));
            Assert.Single(m_store.GetEventDataSummary());
            Assert.True(m_store.ClearEventData());
            Assert.Empty(m_store.GetAllEventData());
        }

        [Fact]
        public void ReportConfigRowsAreAddedChangedAndRemoved()
        {
            // Adding "shift" after "Shift" fails, and "SHIFT" is found, so report names are
            // compared without regard to case. The dictionary is still keyed by the name as first
            // saved.
            Assert.True(m_store.InsertReportConfig("Shift", 2));
            Assert.False(m_store.InsertReportConfig("shift", 3));
            Assert.True(m_store.UpdateReportConfig("Shift", 4));
            Assert.True(m_store.ReportConfigExists("SHIFT"));
            Assert.Equal(4, m_store.GetReportConfig()["Shift"]);
            // The row is removed by its name and number, leaving the table empty.
            Assert.True(m_store.RemoveReportConfig("Shift", 4));
            Assert.Empty(m_store.GetReportConfig());
        }
    }

    /// <summary>
    /// The smallest WCF contract that gives TestDiscoverer's endpoint and ServiceInterfaceType a
    /// contract.
    /// </summary>
    [ServiceContract]
    public interface ITestBridge
    {
        [OperationContract]
        void Ping();
    }

    /// <summary>
    /// Endpoints from a configured address list; the port names the system, as a bridge's
    /// ModuleInfo would.
    /// </summary>
    public class TestDiscoverer : DiscovererBase
    {
        /// <summary>
        /// Fills the fields and properties the base discoverer reads. Discovery is off, so
        /// endpoints come only from the given addresses. The service endpoint supplies the contract
        /// and a basic HTTP binding.
        /// </summary>
        public TestDiscoverer(params AddressConfiguration[] addresses)
        {
            m_m9StatusAndDiagnostics = new M9StatusAndDiagnostics();
            M911LogInformation = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
            UseDiscovery = false;
            AddressConfigurations = addresses.ToList();
            ServiceEndpoint = new ServiceEndpoint(ContractDescription.GetContract(typeof(ITestBridge)),
                                                  new BasicHttpBinding(), new EndpointAddress("http://localhost:1/Bridge"));
        }

        protected override Type ServiceInterfaceType { get { return typeof(ITestBridge); } }

        protected override ModuleInfo CategorizeEndpoint(EndpointDiscoveryMetadata endpoint)
        {
            return new ModuleInfo("Bridge", "Default", "system" + endpoint.Address.Uri.Port);
        }
    }

    public class DiscoveryAndInvokerTests
    {
        [Fact]
        public void PreferredEndpointIsLocalAndAnotherAfterAnError()
        {
            // Two addresses with one port give one system with two endpoints.
            var discoverer = new TestDiscoverer(new AddressConfiguration("remote.invalid", 7000), new AddressConfiguration("127.0.0.1", 7000));
            var category = new Category("system7000", "Bridge");

            // Without the error flag, the local address is preferred. With the flag set to true,
            // the other endpoint is returned. A system with no endpoints gives null, and
            // GetAllSystems lists system7000 once.
            Assert.Equal("127.0.0.1", discoverer.GetPreferedEndpoint(category).Address.Uri.Host);
            Assert.Equal("remote.invalid", discoverer.GetPreferedEndpoint(category, true).Address.Uri.Host);
            Assert.Null(discoverer.GetPreferedEndpoint(new Category("system1", "Bridge")));
            Assert.Equal(new[] { "system7000" }, discoverer.GetAllSystems());

            // Systems read while another thread refreshes the cache are all there.
            var refreshing = System.Threading.Tasks.Task.Run(() => { for (int i = 0; i < 5000; i++) discoverer.Refresh(); });
            // The loop ends when the 5000 refreshes on the other thread have finished.
            while (!refreshing.IsCompleted)
            {
                Assert.Equal(new[] { "system7000" }, discoverer.GetAllSystems());
            }
        }

        [Fact]
        public void EverySystemIsCalledAndEachResultReported()
        {
            // Two systems, system7001 and system7002. The request delegate records the port and
            // the text it was given, and throws a CommunicationException for port 7002.
            var discoverer = new TestDiscoverer(new AddressConfiguration("127.0.0.1", 7001), new AddressConfiguration("127.0.0.1", 7002));
            var called = new List<string>();
            Func<EndpointDiscoveryMetadata, string, string> request = (endpoint, text) =>
            {
                called.Add(endpoint.Address.Uri.Port + text);
                if (endpoint.Address.Uri.Port == 7002) throw new CommunicationException("down");
                return "answer";
            };

            List<object> results;
            // The trailing "!" is passed through to each call as its text, so the calls record
            // "7001!" and "7002!" in address order. Only system7001 appears in the success list,
            // and only its answer is in the results. The failing system appears in neither.
            List<Tuple<string, bool>> success = Invoker.TryInvokeEverySystem(request, discoverer, "Bridge", out results, "!");

            Assert.Equal(new[] { "7001!", "7002!" }, called);
            Assert.Equal(new[] { Tuple.Create("system7001", true) }, success);
            Assert.Equal(new object[] { "answer" }, results);
        }

        [Fact]
        public void PreferredCallIsRetriedOnceThenReportsFailure()
        {
            // A single system, system7003, and a counter shared by both delegates.
            var discoverer = new TestDiscoverer(new AddressConfiguration("127.0.0.1", 7003));
            int calls = 0;
            Action<EndpointDiscoveryMetadata> failing = endpoint => { calls++; throw new CommunicationException("down"); };
            Action<EndpointDiscoveryMetadata> working = endpoint => calls++;

            // A failing call is tried once more and then reported as false, which makes two calls.
            Assert.False(Invoker.TryInvokePreferred(failing, discoverer, "system7003", "Bridge"));
            Assert.Equal(2, calls);
            Assert.True(Invoker.TryInvokeAll(working, discoverer, "system7003", "Bridge"));
            // For an unknown system, no delegate is called and the result is false, so the count
            // stays at 3 after the one successful call.
            Assert.False(Invoker.TryInvokePreferred(working, discoverer, "system9", "Bridge"));
            Assert.Equal(3, calls);
        }
    }
}
