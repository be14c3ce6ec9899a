using System.Linq;
using Melvanor.Common;
using Melvanor.Common.SQLite;
using Xunit;

namespace Melvanor.Tests
{
    /// <summary>
    /// The settings manager's saves. SettingsManagerFormHandler shows a WinForms MessageBox after
    /// saving, which needs an X display under Mono, so these make the handler's setConfigItem calls
    /// with its own section, key and label arguments.
    /// </summary>
    [Collection("static settings")]
    public class SettingsManagerSaveTests
    {
        // SettingsManagerFormHandler.handleWebAddress
        private static bool[] SaveWebServer(M9ServerConfiguration configuration, string address, string port)
        {
            return new[]
            {
                configuration.setConfigItem("webServer", "webServerIPAddress", address, "IP Address"),
                configuration.setConfigItem("webServer", "webServerPort", port, "Port Number")
            };
        }

        // SettingsManagerFormHandler.handleStoredEvents
        private static bool[] SaveStoredEvents(M9ServerConfiguration configuration, string maxQueue, string timeToLive, string purgeInterval)
        {
            return new[]
            {
                configuration.setConfigItem("eventData", "eventMaxQueue", maxQueue, "Max Events"),
                configuration.setConfigItem("eventData", "eventTimeToLive", timeToLive, "Time to Live"),
                configuration.setConfigItem("eventData", "eventPurgeInterval", purgeInterval, "Purge Interval")
            };
        }

        [Fact]
        public void WebServerAddressAndPortAreSavedEachOnItsOwn()
        {
            string dir = TestFolders.NewServerFolder();
            TestFolders.LoadSettings(dir);
            var configuration = new M9ServerConfiguration();

            Assert.Equal(new[] { true, true }, SaveWebServer(configuration, "127.0.0.2", "1"));
            Assert.Equal(new[] { false, true }, SaveWebServer(configuration, "no-such-host.invalid", "65535"));
            Assert.Equal(new[] { true, false }, SaveWebServer(configuration, "localhost", "0"));
            Assert.Equal(new[] { false, false }, SaveWebServer(configuration, "", "port"));

            TestFolders.LoadSettings(dir);
            Assert.Equal("localhost", M9ServerConfiguration.WebServerIPAddress);
            Assert.Equal(65535, M9ServerConfiguration.WebServerPort);
        }

        [Fact]
        public void StoredEventDefaultsAreSavedAndBadValuesRefusedEachOnItsOwn()
        {
            string dir = TestFolders.NewServerFolder();
            TestFolders.LoadSettings(dir);
            var configuration = new M9ServerConfiguration();

            // The values Reset To Defaults puts in the boxes.
            Assert.Equal(new[] { true, true, true }, SaveStoredEvents(configuration, "100", "4320", "15"));
            Assert.Equal(new[] { true, false, false }, SaveStoredEvents(configuration, "7", "-1", "soon"));

            TestFolders.LoadSettings(dir);
            Assert.Equal(7, M9ServerConfiguration.EventMaxQueue);
            Assert.Equal(4320, M9ServerConfiguration.EventTimeToLive);
            Assert.Equal(15, M9ServerConfiguration.EventPurgeInterval);
        }
    }

    /// <summary>
    /// The ReportConfig rows that the manager's add, edit and delete report commands leave in the
    /// store, with the same calls MainWindow and ReportDetails make.
    /// </summary>
    [Collection("static settings")]
    public class SettingsManagerReportTests
    {
        private readonly M9SQLiteInterface m_store;

        public SettingsManagerReportTests()
        {
            m_store = new M9SQLiteInterface(TestFolders.NewServerFolder(), "M9.s3db");
            Assert.True(m_store.initSQL(new M9StatusAndDiagnostics()));
        }

        private string[] Rows()
        {
            return m_store.GetReportConfig().Select(r => r.Key + "=" + r.Value).ToArray();
        }

        [Fact]
        public void AddedReportsAreListedByNameAndANameIsTakenOnce()
        {
            Assert.False(m_store.ReportConfigExists("Shift"));
            Assert.True(m_store.InsertReportConfig("Shift", 2));
            Assert.True(m_store.InsertReportConfig("Alarms", 0));

            // The dialog refuses a name already stored, in any case.
            Assert.True(m_store.ReportConfigExists("shift"));
            Assert.Equal(new[] { "Alarms=0", "Shift=2" }, Rows());
        }

        [Fact]
        public void EditUpdatesOrRenamesAndDeleteRemovesTheRow()
        {
            Assert.True(m_store.InsertReportConfig("Shift", 2));
            Assert.True(m_store.InsertReportConfig("Alarms", 1));

            // Same name: the number is updated in place.
            Assert.True(m_store.UpdateReportConfig("Shift", 5));
            Assert.Equal(new[] { "Alarms=1", "Shift=5" }, Rows());

            // New name, also one differing only in case: the old row goes, the new one comes.
            Assert.True(m_store.RemoveReportConfig("Shift", 5));
            Assert.True(m_store.InsertReportConfig("Day Shift", 6));
            Assert.True(m_store.RemoveReportConfig("Alarms", 1));
            Assert.True(m_store.InsertReportConfig("ALARMS", 1));
            Assert.Equal(new[] { "ALARMS=1", "Day Shift=6" }, Rows());

            Assert.True(m_store.RemoveReportConfig("Day Shift", 6));
            Assert.Equal(new[] { "ALARMS=1" }, Rows());
        }
    }
}
