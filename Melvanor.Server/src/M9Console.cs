/*
 * Runs the server's interactive console. startConsole creates the logging delegates, starts
 * logging, loads configuration, and optionally discovers bridge endpoints. It then opens the
 * SQLite database and starts the WCF service and the mobile client web service, returning false at
 * the first step that fails. Once everything is up it prints status and addresses, then hands
 * control to Run, which reads commands from standard input until quit or end of input. It then
 * stops the services, removes timers and closes the database. All state lives in static fields
 * shared by the command handlers, so the startup steps must finish before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel;
using System.Threading;
using Melvanor.Common;
using Melvanor.Common.SQLite;
namespace Melvanor.Server {
    internal class M9Console {
        /// <summary>
        /// Shared by prompt and outAndPrompt, so both print the same prompt text.
        /// </summary>
        private static string m_prompt = "M911> ";
        /// <summary>
        /// These three delegates stay null until startConsole binds them to the methods of
        /// m_m9StatusAndDiagnostics, so logging through them must wait until then.
        /// </summary>
        private static M911StatusAndDiagnostics M911LogInformation;
        private static M911StatusAndDiagnostics M911LogWarning;
        private static M911StatusAndDiagnostics M911LogError;
        private static M9ServerConfiguration m_m9ServerConfiguration;
        private static M9StatusAndDiagnostics m_m9StatusAndDiagnostics;
        private static M9SQLiteInterface m_m9SQLiteInterface;
        private static MobileClientService m_mobileClientService;
        private static string m_serverVersion;
        /// <summary>
        /// Set by the static field initializer, before startConsole runs; showStatus subtracts it
        /// from the current time to report uptime.
        /// </summary>
        private static DateTime startTime = DateTime.Now;
		private static Mutex mut = new Mutex();
        /// <summary>
        /// Taken by showStatus and writeAddresses, so their multi-line blocks never interleave with
        /// each other.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns false at the first failed startup step and true only after Run ends and the
        /// services are stopped. Only a failed web server start stops an already running service;
        /// earlier failures return without undoing anything.
        /// </summary>
        public static bool startConsole(string version, bool resetEvents) {
            m_serverVersion = version;
			// perform any startup initialization
			m_m9StatusAndDiagnostics = new M9StatusAndDiagnostics();
			M911LogInformation = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
			M911LogWarning = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogWarning);
			M911LogError = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogError);
			// setup the console window
			prompt();
			Console.WriteLine("Starting Melvanor...");
			prompt();
            // Logging starts before configuration because InitializeServerConfiguration receives
            // the diagnostics object.
            if (!m_m9StatusAndDiagnostics.StartLogging("Server", resetEvents))
                return false;
			m_m9ServerConfiguration = new M9ServerConfiguration();
			if (!m_m9ServerConfiguration.InitializeServerConfiguration(m_m9StatusAndDiagnostics, true))
				return false; // couldn't initialize configuration
            // With discovery enabled, endpoints are gathered once at startup; showAddressInfo asks
            // the discoverer for them again on every call.
            if (M9ServerConfiguration.BridgeConfiguration.UseDiscovery) {
                SasamatBridge.SasamatBridgeDiscoverer.Singleton.GetAllEndpoints();
            }
			// The database must be open before startWebServer, because MobileClientService is
			// constructed with m_m9SQLiteInterface.
			if (!initDB()) // initialize SQLIte DB
				return false;
            // start WCF server for connections from WIN-911
			if (!SasamatService.StartSasamatService(m_m9StatusAndDiagnostics))
				return false;
            // start web server on new port for push notification records from mobile clients
			if (!startWebServer()) {
				// The WCF service is already running at this point, so it is stopped to avoid
				// leaving it up after a false return.
				SasamatService.StopSasamatService();
				return false;
			}
			// all the communication services started, now start accepting user input
			M911LogInformation(ConstantsLog.LOG_NOTICE | ConstantsLog.LOG_CONSOLE, ConstantsLog.EVENT_INFORMATION, "Mobile-911 server console started.");
			prompt();
			// Both calls need the WCF host started, because writeAddresses reads its first base
			// address.
			showStatus();
            showAddressInfo();
			Run();
			// We're done running, so print a message and get ready to exit
			M911LogInformation(ConstantsLog.LOG_NOTICE | ConstantsLog.LOG_CONSOLE, ConstantsLog.EVENT_INFORMATION, "Mobile-911 server console stopped.");
			// Only reached after Run returns, whether from a quit command or from closed input.
			stopCommunicationsServices();
			return true;
        }
        // Initialize access to the database
        private static bool initDB() {
            // The database directory is the install path joined with the configured relative
            // SQLite path, for example "C:\M911" and "db" give "C:\M911\db".
            string dbPath = System.IO.Path.Combine(M9ServerConfiguration.ServerInstallPath, M9ServerConfiguration.SQlitePath);
            // The database file is the configured filename inside dbPath.
            m_m9SQLiteInterface = new M9SQLiteInterface(dbPath, M9ServerConfiguration.SQliteFilename);
            if (m_m9SQLiteInterface.initSQL(m_m9StatusAndDiagnostics)) {
				// Client event management is only set up after initSQL succeeds, and it shares the
				// same database interface.
				M9ClientCommunications.InitClientEventManagement(m_m9SQLiteInterface, m_m9StatusAndDiagnostics);
                return true;
			}
            return false;
        }
        private static bool startWebServer() {
            // instantiate web service that serves responses when connected with mobile clients
            m_mobileClientService = new MobileClientService(m_m9SQLiteInterface, m_m9StatusAndDiagnostics);
			if (!m_mobileClientService.StartMobileClientService()) {
				return false;
			}
			return true;
        }
		/// <summary>
		/// Services are stopped before the database is closed, so the objects that were given
		/// m_m9SQLiteInterface are shut down first.
		/// </summary>
		private static void stopCommunicationsServices() {
            // shutdown web service that serves responses when connected with mobile clients
			SasamatService.StopSasamatService();
			m_mobileClientService.StopMobileClientService();
			M9ClientCommunications.RemoveTimers();
			m_m9SQLiteInterface.closeSQL();
		}
		private static void Run() {
			bool run = true;
			Console.WriteLine("Type 'help' for Melvanor service commands.");
			while (run) {
				prompt();
				// ReadLine returns null once input is closed; that ends the loop as quit does.
				string inputString = Console.ReadLine();
				// Matching is exact and case-sensitive, so "Quit" or " q" falls to default and is
				// ignored. Prefixes are accepted only for quit, not for other commands.
				switch (inputString) {
					case null:
					case "q":
					case "qu":
					case "qui":
					case "quit":
						run = false;
						break;
					case "c":
					case "clients":
						showClients();
						break;
					case "d":
					case "devices":
						showDeviceInfo();
						break;
                    case "a":
                    case "addresses":
						showAddressInfo();
						break;
                    case "p":
                    case "pushqueue":
                        showQueuedPushInfo();
						break;
                    // "cd" and "c1" are matched whole, so they never collide with the "c" clients
                    // command.
                    case "cd":
                        clearAllDeviceInfo();
						break;
                    case "c1":
                        clearOneDeviceInfo();
						break;
                    case "r":
                        refreshServerEndpoints();
						break;
					case "s":
					case "status":
						showStatus();
						break;
					case "e":
					case "events":
						showEvents();
						break;
					case "ce":
						clearEventData();
						break;
					case "es":
						summarizeEventData();
						break;
					case "t":
					case "tls":
						showCertificate();
						break;
					case "h":
					case "help":
						showHelp();
						break;
					case "v":
					case "version":
						showVersion();
						break;
					default:
						break;
				}// end switch
			}// end while
		}
		// The methods called from the console method Run.
		private static void showVersion() {
			// The text repeats the prompt string itself, since the user's Enter has already moved
			// output to a fresh line.
			Console.WriteLine("M911> Melvanor Server Version {0}", m_serverVersion);
		}
		
		private static void showStatus() {
			lock (_lock) {
				Console.ForegroundColor = ConsoleColor.Cyan;
				Console.WriteLine("\nServer status");
				Console.WriteLine();
				// The format prints the weekday name, month name, two-digit day, four-digit year
				// and 24-hour time without seconds.
				Console.WriteLine("Start time: {0}", startTime.ToString("dddd MMMM dd, yyyy  H:mm"));
				// Prints a TimeSpan in its default format; for example, 26 h 3 min 4.5 s prints as
				// 1.02:03:04.5000000.
				Console.WriteLine("Up time: {0}", DateTime.Now - startTime);
				Console.WriteLine();
				// "Connected" counts live mobile connection entries, while "registered" counts
				// stored device info entries; the two can differ.
				Console.WriteLine("Number of connected clients: {0}", MobileDeviceAddressManagement.GetMobileDeviceData().Count);
				Console.WriteLine("Number of registered clients: {0}", M9ClientCommunications.GetDeviceInfo().Count);
				Console.WriteLine();
				Console.WriteLine("Event time to live: {0} minutes", M9ServerConfiguration.EventTimeToLive);
				Console.WriteLine("Remove event interval: {0} minutes", M9ServerConfiguration.EventPurgeInterval);
				Console.WriteLine("Max event queue: {0}", M9ServerConfiguration.EventMaxQueue);
				Console.WriteLine();
				Console.WriteLine("Fail-over retry timeout period: {0}", M9ServerConfiguration.FailoverRetryPeriod);
				Console.WriteLine("Burst aggregation timeout period: {0}", M9ServerConfiguration.BurstAggregationPeriod);
				Console.WriteLine();
				Console.WriteLine("Log all events to Console: {0}", M9ServerConfiguration.LogAllEventsToConsole);
				Console.WriteLine("Log diagnostics: {0}", M9ServerConfiguration.LogDiagnostics);
				Console.WriteLine();
				Console.WriteLine("Melvanor Server Version {0}", m_serverVersion);
				Console.WriteLine();
				Console.ForegroundColor = ConsoleColor.Gray;
			}
		}
		
		private static void showCertificate() {
			Console.WriteLine("M911> Melvanor TLS certificate information\n");
			M9X509Certificate.ShowX509Certificate();
		}// end showCertificate()
		
		private static void showQueuedPushInfo() {
			PPSCommunications.ShowQueuedPushInfo();
		}
		
		private static void showDeviceInfo() {
			Dictionary<String, deviceInfo> deviceInfoMap = M9ClientCommunications.GetDeviceInfo();
			Console.WriteLine("\nClient device token list\n");
			if (deviceInfoMap.Count > 0) {
				int count = 0;
				foreach(KeyValuePair<String, deviceInfo> di in deviceInfoMap) {
					count++;
					Console.WriteLine("{0}: device type- {1}  device token- {2}", 
						di.Key, di.Value.deviceType, di.Value.deviceToken);
				}
				Console.WriteLine();
			}
			else {
				Console.WriteLine("\nNo client devices registered with server.\n");
			}
		}

        private static void showAddressInfo()
        {
            // Both branches print the binding block first, then a header and host:port lines.
            // Colour is reset to gray at the end, but only writeAddresses runs under the lock.
            if (M9ServerConfiguration.BridgeConfiguration.UseDiscovery)
            {
                // Each call asks the discoverer again, so the list shows whatever it currently
                // holds, for example after an 'r' refresh.
                var endpoints = SasamatBridge.SasamatBridgeDiscoverer.Singleton.GetAllEndpoints();
                Console.ForegroundColor = ConsoleColor.Cyan;
				writeAddresses();
				Console.WriteLine("Discovered WIN-911 servers");
                if (endpoints.Count > 0)
                {
                    foreach (var ep in endpoints)
                    {
                        Console.WriteLine("    {0}:{1}", ep.Address.Uri.Host, ep.Address.Uri.Port);
                    }
                }
                else
                {
                    Console.WriteLine("    No WIN-911 servers found");
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
				writeAddresses();
				Console.WriteLine("Configured WIN-911 servers");
                if (M9ServerConfiguration.BridgeConfiguration.Addresses.Count > 0)
                {
                    foreach (var a in M9ServerConfiguration.BridgeConfiguration.Addresses)
                    {
                        Console.WriteLine("    {0}:{1}", a.Host, a.Port);
                    }
                }
                else
                {
                    Console.WriteLine("    No WIN-911 servers configured");
                }
            }
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Asks the discoverer to refresh its endpoints; nothing is printed here, and the 'a'
        /// command shows the result.
        /// </summary>
        private static void refreshServerEndpoints()
        {
            SasamatBridge.SasamatBridgeDiscoverer.Singleton.Refresh();
        }

        /// <summary>
        /// Chooses the same header text that showAddressInfo writes in each discovery mode.
        /// </summary>
        private static void writeHeader()
        {
            Console.WriteLine(M9ServerConfiguration.BridgeConfiguration.UseDiscovery ? "Discovered WIN-911 servers" : "Configured WIN-911 servers");
        }

        private static void writeAddresses() {
			lock (_lock) {
				Console.WriteLine();
				Console.WriteLine("Mobile-911 Configured Address and Port Bindings");
                Console.WriteLine();
    			Console.WriteLine("  For mobile client connections:");
				Console.WriteLine("    HTTP IP address: {0}", M9ServerConfiguration.WebServerIPAddress);
				Console.WriteLine("    HTTP Port: {0}", M9ServerConfiguration.WebServerPort);
                Console.WriteLine();
    			Console.WriteLine("  For WIN-911 connections:");
				// Uses the first base address of the running WCF host; it needs SasamatService
				// started, or WCFHost would not be set up.
				Console.WriteLine("    Mobile-911 server host address: {0}", SasamatService.WCFHost.BaseAddresses[0].Host);
				Console.WriteLine("    Mobile-911 server port: {0}", SasamatService.WCFHost.BaseAddresses[0].Port);
				Console.WriteLine();
				int count = M9ServerConfiguration.PushProxyServers.Count;
				if (count > 0) {
					// Adds the plural "s" unless exactly one server is configured; for example, 1
					// prints "Push Proxy Server" and 2 prints "Push Proxy Servers".
					Console.WriteLine("Push Proxy Server{0}", count == 1 ? "" : "s");
					for (int i = 0; i < count; i++) {
						Console.WriteLine("    Server IP address: {0}", M9ServerConfiguration.PushProxyServers[i].ppsIPAddress);
						Console.WriteLine("    Server port: {0}", M9ServerConfiguration.PushProxyServers[i].ppsPort);
						Console.WriteLine("    Use SSL: {0}", M9ServerConfiguration.PushProxyServers[i].ppsUseSSL);
						Console.WriteLine();
					}
				}
			} // end lock
		}

		private static void clearAllDeviceInfo()
		{
			m_m9SQLiteInterface.ClearDeviceInfo();
			Console.WriteLine("All device info has been cleared from the database.\n");
		}

		// Remove a device and its events from the database.
		private static void clearOneDeviceInfo()
		{
			// Reads device info straight from the database rather than through
			// M9ClientCommunications.
			Dictionary<String, deviceInfo> deviceInfoMap = m_m9SQLiteInterface.GetDeviceInfo();
			if (deviceInfoMap.Count <= 0) {
				Console.WriteLine("\nNo devices are registered with this server.\n");
				return;
			}
			Console.WriteLine("\nRemove a registered device from this server.\n");
			bool doContinue = false;
			// Reprints the menu until the user picks a device number or the exit number.
			while (doContinue == false) {
				Console.WriteLine("Select the number of the device to remove:");
				int count = 0;
				foreach(KeyValuePair<String, deviceInfo> di in deviceInfoMap) {
					// The post-increment numbers the entries from 1, and after the loop count
					// equals the number of devices; with 3 devices the entries are 1 to 3 and Exit
					// is 4.
					Console.WriteLine("{0}. Type: {1}  Address: {2}", count++ + 1, di.Value.deviceType, di.Key);
				}
				Console.WriteLine("{0}. Exit", count +1);
				
				string input = Console.ReadLine();
				int number;
				// Non-numeric input prints the valid range; a number outside both choices, such as
				// 0 or 5 with 3 devices, just reprints the menu.
				if (int.TryParse(input, out number)) {
					if (number >= 1 && number <= count) {
						doContinue = true;
						// ElementAt(number - 1) walks Keys in the same enumeration order used to
						// print the menu, since the dictionary is not changed in between, so the
						// chosen number maps back to the listed address.
						string addr = deviceInfoMap.Keys.ElementAt(number - 1);
						// The device row and the events stored under the same address key are both
						// removed.
						m_m9SQLiteInterface.RemoveDeviceInfo(addr);
						m_m9SQLiteInterface.RemoveEventData(addr);
						Console.WriteLine("Device and event info has been cleared for {0}.\n", addr);
					}
					else if (number == count+1) {
						doContinue = true;
					}
				}
				else {
					Console.WriteLine("Enter a number between 1 and {0}", count+1);
                }
			}
		}
        
        private static void showEvents() {
			// Unlike summarizeEventData, this lists every stored event's command and payload under
			// its key, not just the counts.
			Dictionary<String, List<EventData>> events = M9ClientCommunications.GetEventData();
			Console.WriteLine("\nClient event store list\n");
			if (events.Count > 0) {
				int count = 0;
				foreach(KeyValuePair<String, List<EventData>> kvp in events) {
					count++;
					Console.WriteLine("{0}: count- {1}", kvp.Key, kvp.Value.Count);
					foreach (EventData ed in kvp.Value) {
						Console.WriteLine("     command- {0}  payload- {1}", ed.command, ed.payload);
					}
				}
				Console.WriteLine();
			}
			else {
				Console.WriteLine("\nNo client events stored with server.\n");
			}
        }

		private static void clearEventData() {
			M9ClientCommunications.ClearEventData();
			Console.WriteLine("All event data has been cleared from the database.\n");
		}

		// show stored event counts by key
		private static void summarizeEventData() {
			// Counts come from the database per key, without loading the events themselves.
			Dictionary<String, int> summary = m_m9SQLiteInterface.GetEventDataSummary();
			Console.WriteLine("\nClient event store list\n");
			if (summary.Count > 0) {
				foreach(KeyValuePair<String, int> kvp in summary) {
					Console.WriteLine("{0}: count- {1}", kvp.Key, kvp.Value);
				}
				Console.WriteLine();
			}
			else {
				Console.WriteLine("\nNo client events stored with server.\n");
			}
		}
		
		private static void showClients() {
			Dictionary<String, MobileDeviceData> clients = MobileDeviceAddressManagement.GetMobileDeviceData();
			Console.ForegroundColor = ConsoleColor.Yellow;
			if (clients.Count > 0) {
				// The loop body runs exactly once: once starts true and is set to false after the
				// first pass.
				for (bool once = true; once; once = false) {
					Console.WriteLine("\nClient connection list\n");
					int count = 0;
					foreach(KeyValuePair<String, MobileDeviceData> kvp in clients) {
						count++;
						Console.WriteLine("{0}: device ID - {1}, time - {2}, stream is authenticated - {3}",
								count, kvp.Key, kvp.Value.mdd_startRequestTime, kvp.Value.mdd_sendSslStream.IsAuthenticated);
					}
					Console.WriteLine();
				}
			}
			else {
				Console.WriteLine("\nNo clients connected to server.\n");
			}
			Console.ForegroundColor = ConsoleColor.Gray;
		}
		
		private static void showHelp() {
			Console.WriteLine();
			Console.WriteLine("Mobile-911 Server commands\n");
			Console.WriteLine("  [c]lients: show connected clients");
            Console.WriteLine("  [a]ddresses: show IP addresses and ports");
			Console.WriteLine("  [d]evices: show device info");
			Console.WriteLine("  cd: clear all device info only");
			Console.WriteLine("  c1: clear device and event info for one device");
			Console.WriteLine("  [r]efresh: refresh server endpoints");
			Console.WriteLine("  [s]tatus: show server status");
			Console.WriteLine("  [e]vents: show stored events");
			Console.WriteLine("  es: show event store summary");
			Console.WriteLine("  ce: clear all event info only");
			Console.WriteLine("  [p]ushqueue: show queued push devices");
			Console.WriteLine("  [t]ls: show certificate");
			Console.WriteLine("  [v]ersion: show server version");
			Console.WriteLine("  [h]elp: show server commands");
			Console.WriteLine("  [q]uit: stop the server and exit");
			Console.WriteLine();
		}

		/// <summary>
		/// Prefixes the output with the current local time and ends with the prompt and no newline,
		/// so the console still shows where to type after output written outside the command loop.
		/// </summary>
		public static void outAndPrompt(String output) {
			Console.Write("[{0}] {1}\n{2}", DateTime.Now, output, m_prompt);
		}
		/// <summary>
		/// Writes the text as-is, without a timestamp or prompt, and without taking _lock.
		/// </summary>
		public static void consoleOut(String output) {
			Console.WriteLine(output);
		}

		/// <summary>
		/// Uses Write, not WriteLine, so the user's input appears on the same line as the prompt.
		/// </summary>
		private static void prompt() {
			Console.Write(m_prompt);
		}
		
    }
}
