/*
 * Loads the server's XML settings file into static properties and writes single items or whole
 * sections back to it. InitializeServerConfiguration sets up the static log delegates and settles
 * ServerInstallPath, then reads every item through ReadItem and ReadObject, which find sections
 * under the root element with GetSection; a missing section or item, or text that will not
 * convert, ends the read at that point. setConfigItem and WriteObjectToXMLFile each load the file
 * afresh, change one node or section and save the whole document. They report failures through the
 * delegates, so InitializeServerConfiguration needs to have run first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;

namespace Melvanor.Common
{
    /// <summary>
    /// One push proxy server the server sends push notifications to, in failover order.
    /// </summary>
    public class PushProxyServer
    {
        /// <summary>
        /// Public fields, so XmlSerializer maps each to a child element of the same name when
        /// ReadObject and WriteObjectToXMLFile handle the pushProxyServers list.
        /// </summary>
        public string ppsIPAddress;
        public int ppsPort;
        public bool ppsUseSSL;
    }

    /// <summary>
    /// The server settings, read from one XML file in the server's install folder and shared by
    /// the server and the settings manager. Items sit in sections, for example
    /// webServer/webServerPort.
    /// </summary>
    public class M9ServerConfiguration
    {
        /// <summary>
        /// Joined to ServerInstallPath by ConfigurationFile.
        /// </summary>
        public const string CONFIGURATION_FILENAME = "M9ServerConfiguration.xml";

        /// <summary>
        /// Static so the static WriteObjectToXMLFile can log; they stay null until
        /// InitializeServerConfiguration builds them.
        /// </summary>
        private static M911StatusAndDiagnostics M911LogWarning;
        private static M911StatusAndDiagnostics M911LogError;

        #region Settings

        /// <summary>
        /// The folder of the settings file, without a trailing separator. Taken from the
        /// ServerInstallPath appSetting of the host's .config file, else the program's own folder.
        /// </summary>
        public static string ServerInstallPath { get; set; }
        /// <summary>
        /// Worked out again on every access, so a change to ServerInstallPath takes effect at once;
        /// while ServerInstallPath is null, Path.Combine throws ArgumentNullException.
        /// </summary>
        public static string ConfigurationFile { get { return Path.Combine(ServerInstallPath, CONFIGURATION_FILENAME); } }

        /// <summary>
        /// Filled by deserializing the whole win911Bridge section, not item by item.
        /// </summary>
        public static BridgeConfiguration BridgeConfiguration { get; set; }
        public static string SQlitePath { get; set; }
        public static string SQliteFilename { get; set; }
        public static string WebServerIPAddress { get; set; }
        public static int WebServerPort { get; set; }
        public static int EventTimeToLive { get; set; }
        public static int EventPurgeInterval { get; set; }
        public static int EventMaxQueue { get; set; }
        public static int FailoverRetryPeriod { get; set; }
        public static int BurstAggregationPeriod { get; set; }
        public static bool LogAllEventsToConsole { get; set; }
        public static bool LogDiagnostics { get; set; }
        public static int LogFileSize { get; set; }
        public static string LogOverflowAction { get; set; }
        /// <summary>
        /// Kept in the order of the elements in the file, which is the failover order.
        /// </summary>
        public static List<PushProxyServer> PushProxyServers { get; set; }
        public static string SSLCertName { get; set; }
        public static string SSLCertFile { get; set; }
        public static string SSLClientCertificate { get; set; }
        public static string ClientProfile { get; set; }

        #endregion

        /// <summary>
        /// Reads every setting from the settings file. With applyLogSettings the logging switches
        /// are handed to M9StatusAndDiagnostics at once. Returns false, after logging, when the
        /// file is missing or an item cannot be read.
        /// </summary>
        public bool InitializeServerConfiguration(M9StatusAndDiagnostics m9StatusAndDiagnostics, bool applyLogSettings)
        {
            // These wrap the given instance's log methods so the static members of this class can
            // log through them.
            M911LogWarning = new M911StatusAndDiagnostics(m9StatusAndDiagnostics.M9LogWarning);
            M911LogError = new M911StatusAndDiagnostics(m9StatusAndDiagnostics.M9LogError);

            // A path already set by the host is kept; the fallbacks are used only while it is null
            // or empty.
            if (string.IsNullOrEmpty(ServerInstallPath))
            {
                // Trailing separators are trimmed, so "C:\M9\" becomes "C:\M9", and
                // ConfigurationFile then yields "C:\M9\M9ServerConfiguration.xml".
                ServerInstallPath = (ConfigurationManager.AppSettings["ServerInstallPath"] ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('/', '\\');
            }

            // One try covers every item, so the first failure stops the read. Properties assigned
            // before it keep their new values, and those after it keep their old ones.
            try
            {
                XmlDocument doc = LoadConfigurationFile();
                WebServerIPAddress = ReadItem(doc, "webServer", "webServerIPAddress");
                // Convert.ToInt32 throws FormatException on empty or non-numeric text such as
                // "80a", which the catch below turns into a false return.
                WebServerPort = Convert.ToInt32(ReadItem(doc, "webServer", "webServerPort"));
                EventMaxQueue = Convert.ToInt32(ReadItem(doc, "eventData", "eventMaxQueue"));
                EventTimeToLive = Convert.ToInt32(ReadItem(doc, "eventData", "eventTimeToLive"));
                EventPurgeInterval = Convert.ToInt32(ReadItem(doc, "eventData", "eventPurgeInterval"));
                SQlitePath = ReadItem(doc, "database", "sqlitePath");
                SQliteFilename = ReadItem(doc, "database", "sqliteFilename");
                // Convert.ToBoolean accepts only "true" or "false", in any case, so "1" or "yes"
                // fails the whole read.
                LogAllEventsToConsole = Convert.ToBoolean(ReadItem(doc, "logging", "logAllEventsToConsole"));
                LogDiagnostics = Convert.ToBoolean(ReadItem(doc, "logging", "logDiagnostics"));
                LogFileSize = Convert.ToInt32(ReadItem(doc, "logging", "logFileSize"));
                LogOverflowAction = ReadItem(doc, "logging", "logOverflowAction");
                SSLCertName = ReadItem(doc, "security", "sslCertName");
                SSLCertFile = ReadItem(doc, "security", "sslCertFile");
                SSLClientCertificate = ReadItem(doc, "security", "sslClientCertificate");
                ClientProfile = ReadItem(doc, "security", "clientProfile");
                FailoverRetryPeriod = Convert.ToInt32(ReadItem(doc, "pushProxy", "failoverRetryPeriod"));
                BurstAggregationPeriod = Convert.ToInt32(ReadItem(doc, "pushProxy", "burstAggregationPeriod"));
                // Each element of the section becomes one PushProxyServer, in file order.
                PushProxyServers = ReadObject<List<PushProxyServer>>(doc, "pushProxyServers");
                BridgeConfiguration = ReadObject<BridgeConfiguration>(doc, "win911Bridge");
            }
            catch (Exception ex)
            {
                // The message names the file path, so a wrong ServerInstallPath shows up in the
                // log.
                M911LogError(M911OutputTarget.ALL, M911EventCategory.MANAGEMENT, "Unable to read server configuration {0}: {1}", ConfigurationFile, ex.Message);
                return false;
            }

            // Reached only after a full, successful read, so a failed read leaves the logging
            // switches as they were.
            if (applyLogSettings)
            {
                M9StatusAndDiagnostics.LogAllEventsToConsole = LogAllEventsToConsole;
                M9StatusAndDiagnostics.LogDiagnostics = LogDiagnostics;
            }
            return true;
        }

        /// <summary>
        /// Resolves an IP address or host name to an IPv4 address. Returns "OK" on success,
        /// otherwise the reason it failed.
        /// </summary>
        public static string ValidateIPAddressHostName(string address, out IPAddress ipAddress)
        {
            // Set before any return, so every failure path hands back null.
            ipAddress = null;
            if (string.IsNullOrEmpty(address))
            {
                return "No IP address or host name given.";
            }
            // A literal address of any family, IPv6 included, is accepted as it is, with no DNS
            // lookup.
            if (IPAddress.TryParse(address, out ipAddress))
            {
                return "OK";
            }
            try
            {
                // The first IPv4 address in the order DNS returns them wins; a host with only IPv6
                // addresses falls through to the message below.
                foreach (IPAddress hostAddress in Dns.GetHostAddresses(address))
                {
                    if (hostAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = hostAddress;
                        return "OK";
                    }
                }
                return string.Format("Host name {0} has no IPv4 address.", address);
            }
            catch (Exception ex)
            {
                // Lookup errors, such as an unknown host, come back as text rather than as an
                // exception.
                return string.Format("Unable to resolve host name {0}: {1}", address, ex.Message);
            }
        }

        /// <summary>
        /// Validates one item, writes it to the settings file and takes it into the running
        /// settings. An invalid value is logged under its label and nothing is saved.
        /// </summary>
        public bool setConfigItem(string section, string key, string value, string label)
        {
            IPAddress ipAddress;
            int number;
            string error = null;
            // Parsed once, up front. The numeric keys use it, and the address key ignores it.
            bool isNumber = int.TryParse(value, out number);

            // Only these five keys can be set. Any other key, even one the file holds, such as
            // logging/logFileSize, ends in "Unknown setting logging/logFileSize.".
            switch (key)
            {
                case "webServerIPAddress":
                    string status = ValidateIPAddressHostName(value, out ipAddress);
                    if (status != "OK") error = status;
                    break;
                case "webServerPort":
                    // For example, "0", "70000" and "80a" are all refused.
                    if (!isNumber || number < 1 || number > 65535) error = "Port number must be in the range 1 - 65535.";
                    break;
                case "eventMaxQueue":
                case "eventTimeToLive":
                case "eventPurgeInterval":
                    if (!isNumber || number < 1) error = "Value must be a whole number greater than zero.";
                    break;
                default:
                    error = string.Format("Unknown setting {0}/{1}.", section, key);
                    break;
            }
            if (error != null)
            {
                // Logged as a warning under the caller's label; the file is not opened.
                M911LogWarning(M911OutputTarget.ALL, M911EventCategory.MANAGEMENT, "{0} not saved: {1}", label, error);
                return false;
            }

            try
            {
                XmlDocument doc = LoadConfigurationFile();
                // A missing section throws from GetSection. A missing key makes SelectSingleNode
                // return null, so the assignment throws; both are caught below.
                GetSection(doc, section).SelectSingleNode(key).InnerText = value;
                doc.Save(ConfigurationFile);
            }
            catch (Exception ex)
            {
                M911LogError(M911OutputTarget.ALL, M911EventCategory.MANAGEMENT, "{0} not saved: {1}", label, ex.Message);
                return false;
            }

            // The running values change only after the save succeeded, so memory and file agree.
            // The key alone picks the property.
            switch (key)
            {
                // The text is stored as typed, not as the address it resolved to.
                case "webServerIPAddress": WebServerIPAddress = value; break;
                case "webServerPort": WebServerPort = number; break;
                case "eventMaxQueue": EventMaxQueue = number; break;
                case "eventTimeToLive": EventTimeToLive = number; break;
                case "eventPurgeInterval": EventPurgeInterval = number; break;
            }
            return true;
        }

        /// <summary>
        /// Replaces the named section of the settings file with the object in XML form.
        /// </summary>
        public static bool WriteObjectToXMLFile(string section, object obj)
        {
            try
            {
                XmlDocument doc = LoadConfigurationFile();
                XmlDocument objDoc = new XmlDocument();
                // The navigator's writer adds its content to objDoc only when it is closed, so the
                // using block must end before objDoc.DocumentElement is read.
                using (XmlWriter writer = objDoc.CreateNavigator().AppendChild())
                {
                    // An empty prefix and namespace pair keeps the serializer from adding
                    // xmlns:xsi and xmlns:xsd attributes to the section.
                    XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
                    noNamespaces.Add("", "");
                    // The root element is named after the section, so the new node has the same
                    // name as the one it replaces, and ReadObject reads it back with the same
                    // root.
                    new XmlSerializer(obj.GetType(), new XmlRootAttribute(section)).Serialize(writer, obj, noNamespaces);
                }
                // ImportNode copies the node into doc, since a node cannot move between documents.
                // GetSection throws when the section is absent, so an existing section is replaced
                // and a new one is never added.
                doc.DocumentElement.ReplaceChild(doc.ImportNode(objDoc.DocumentElement, true), GetSection(doc, section));
                doc.Save(ConfigurationFile);
                return true;
            }
            catch (Exception ex)
            {
                M911LogError(M911OutputTarget.ALL, M911EventCategory.MANAGEMENT, "Unable to save {0} to {1}: {2}", section, ConfigurationFile, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// No caching: every reader and writer sees the file as it is on disk at that moment.
        /// </summary>
        private static XmlDocument LoadConfigurationFile()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigurationFile);
            return doc;
        }

        private static XmlNode GetSection(XmlDocument doc, string section)
        {
            // A bare name as XPath matches only direct children of the root element.
            XmlNode node = doc.DocumentElement.SelectSingleNode(section);
            if (node == null)
            {
                // Callers' catch blocks turn this into a logged failure.
                throw new ConfigurationErrorsException(string.Format("Section {0} is missing.", section));
            }
            return node;
        }

        private static string ReadItem(XmlDocument doc, string section, string key)
        {
            XmlNode node = GetSection(doc, section).SelectSingleNode(key);
            if (node == null)
            {
                throw new ConfigurationErrorsException(string.Format("Item {0}/{1} is missing.", section, key));
            }
            // Surrounding whitespace is dropped, so " 8080 " converts as 8080.
            return node.InnerText.Trim();
        }

        private static T ReadObject<T>(XmlDocument doc, string section)
        {
            // The reader starts at the section element itself, which becomes the serializer's
            // root.
            using (XmlReader reader = new XmlNodeReader(GetSection(doc, section)))
            {
                // The root name given must equal the element name, or Deserialize throws
                // InvalidOperationException.
                return (T)new XmlSerializer(typeof(T), new XmlRootAttribute(section)).Deserialize(reader);
            }
        }
    }
}
