/*
 * Routes status and diagnostic messages to up to three outputs chosen by M911OutputTarget flags: a
 * coloured console line, the dedicated "Mobile-911" event log through per-application custom
 * sources, and the Application event log through one shared EventLog instance. StartLogging must
 * run first. When it has to register sources or create the custom log, it returns false without
 * opening the shared instance, so the process must restart and call it again before
 * Application-log writes can work. The application name it stores picks the server or manager
 * source for every later write. All state is static, so every instance shares the one started log
 * and both locks.
 */
using System;
using System.Security.Cryptography;
using System.Diagnostics;
using System.ComponentModel;

namespace Melvanor.Common
{
    /// <summary>
    /// This class supports all various output methods for status and diagnostic messages.
    /// </summary>
    public class M9StatusAndDiagnostics
    {
        /// <summary>
        /// M9 Log Name
        /// </summary>
        public const string M9_LOG_MELVANOR_LOG_NAME = "Mobile-911";
        /// <summary>
        /// These two sources are registered on the Application log and are assigned to the shared
        /// m_logSys instance before each write.
        /// </summary>
        public const string M9_LOG_MELVANOR_SERVER_SOURCE = "Melvanor.Server";
        public const string M9_LOG_MELVANOR_MANAGER_SOURCE = "Melvanor.Manager";
        /// <summary>
        /// These two sources are registered on the Mobile-911 log and are passed by name to the
        /// static EventLog.WriteEntry.
        /// </summary>
        public const string M9_LOG_MELVANOR_SERVER_CUSTOM = "Mobile-911.Server";
        public const string M9_LOG_MELVANOR_MANAGER_CUSTOM = "Mobile-911.Manager";
        /// <summary>
        /// Application name of the server.
        /// </summary>
        public const string EVENTLOG_SOURCE_SERVER = "Server";
        /// <summary>
        /// Application name of the manager; selects the manager event sources.
        /// </summary>
        public const string EVENTLOG_SOURCE_MANAGER = "Manager";

        /// <summary>
        /// Stays null until StartLogging gets through setup without creating anything; once it is
        /// non-null, later StartLogging calls return true at once.
        /// </summary>
        private static EventLog m_logSys = null;
        /// <summary>
        /// Printed after every console message so the prompt reappears below the output.
        /// </summary>
        private static string m_prompt = "M911> ";

        private static bool m_logAllEventsToConsole;
        /// <summary>
        /// When true, every message is echoed to the console even if the CONSOLE flag is absent
        /// from the target.
        /// </summary>
        public static bool LogAllEventsToConsole
        {
            get { return m_logAllEventsToConsole; }
            set { m_logAllEventsToConsole = value; }
        }

        private static bool m_logDiagnostics;
        /// <summary>
        /// When false, DEBUG-category messages are dropped from the Mobile-911 log only; console
        /// and Application-log output ignore this setting.
        /// </summary>
        public static bool LogDiagnostics
        {
            get { return m_logDiagnostics; }
            set { m_logDiagnostics = value; }
        }

        /// <summary>
        /// Compared with EVENTLOG_SOURCE_MANAGER on each write; any other value, including null
        /// before StartLogging, selects the server sources.
        /// </summary>
        private static string m_appName;

        /// <summary>
        /// Sets up the event sources and the event log.
        /// </summary>
        /// <returns>false when sources were created or reset and a restart is required</returns>
        public bool StartLogging(string appName, bool resetEvents)
        {
            // Stored before the early return, so a repeated call can switch the sources used by
            // later writes even after logging has started.
            m_appName = appName;

            // if log already started, return true
            if (m_logSys != null)
                return (true);

            // A reset removes everything through clearLog and stops; nothing is recreated until a
            // later call without the flag.
            if (resetEvents)
            {
                // Deleting existing log file
                clearLog();
                Console.WriteLine("Mobile-911 event logging reset.  Server restart required.");
                return false;
            }

            bool createdSources = false;
            // Only the server source is checked; the server and manager sources are created
            // together when it is missing.
            if (!EventLog.SourceExists(M9_LOG_MELVANOR_SERVER_SOURCE))
            {
                EventLog.CreateEventSource(M9_LOG_MELVANOR_SERVER_SOURCE, "Application");
                EventLog.CreateEventSource(M9_LOG_MELVANOR_MANAGER_SOURCE, "Application");
                Console.WriteLine("Created Event Sources for Application");
                createdSources = true;
            }
            
            // Check to see if Mobile-911 event log exists.
            if (!EventLog.Exists(M9_LOG_MELVANOR_LOG_NAME))
            {
                //   Recreate the Mobile-911 custom event sources and assign them to the new Mobile-911 Event Log
                if (!EventLog.Exists(M9_LOG_MELVANOR_SERVER_CUSTOM))
                {
                    // Existing custom sources are removed first so they can be registered again
                    // against the Mobile-911 log, because creating a source that is already
                    // registered fails.
                    if (EventLog.SourceExists(M9_LOG_MELVANOR_SERVER_CUSTOM))
                    {
                        // delete custom source
                        EventLog.DeleteEventSource(M9_LOG_MELVANOR_SERVER_CUSTOM);
                    }
                    if (EventLog.SourceExists(M9_LOG_MELVANOR_MANAGER_CUSTOM))
                    {
                        // delete custom source
                        EventLog.DeleteEventSource(M9_LOG_MELVANOR_MANAGER_CUSTOM);
                    }
                    //
                    // add custom source type on specified log
                    EventLog.CreateEventSource(M9_LOG_MELVANOR_SERVER_CUSTOM, M9_LOG_MELVANOR_LOG_NAME);
                    EventLog.CreateEventSource(M9_LOG_MELVANOR_MANAGER_CUSTOM, M9_LOG_MELVANOR_LOG_NAME);
                }

                //   Next, reset the max event log size based on the server configuration.
                EventLog[] evtLogs = EventLog.GetEventLogs();
                // The log is found by display name to apply the configured size and overflow
                // policy; the loop stops at the first match.
                foreach (EventLog log in evtLogs)
                {
                    if (log.LogDisplayName == M9_LOG_MELVANOR_LOG_NAME)
                    {
                        try
                        {
                        log.MaximumKilobytes = M9ServerConfiguration.LogFileSize;
                        // The configured text is parsed case-insensitively, so "overwriteasneeded"
                        // becomes OverflowAction.OverwriteAsNeeded; an unknown name makes
                        // Enum.Parse throw ArgumentException, which the catch below does not
                        // handle.
                        OverflowAction oa = (OverflowAction)Enum.Parse(typeof(OverflowAction), M9ServerConfiguration.LogOverflowAction, true);
                        // The 7 is the retention in days, which the framework applies only with
                        // OverwriteOlder.
                        log.ModifyOverflowPolicy(oa, 7);
                        }
                        catch (NotSupportedException)
                        {
                            // Mono's file-based event log keeps no size or overflow policy.
                            Console.WriteLine("Event log size and overflow policy not supported here; left as they are.");
                        }
                        break;
                    }
                }
                // Creating the custom log also counts as a change that needs a restart.
                createdSources = true;
            }
            //      This is true when we've created the Event Sources.  We need to restart
            if (createdSources == true)
            {
                Console.WriteLine("Event Log sources created.");
                // Returns with m_logSys still null, so SYSTEM_LOG writes have no shared instance
                // until a later StartLogging returns true.
                return false;
            }

            // create new event log obj
            m_logSys = new EventLog();
            m_logSys.Source = M9_LOG_MELVANOR_SERVER_SOURCE;
            // The first message goes to both logs, using whichever sources m_appName selects.
            M9LogInformation(M911OutputTarget.MELVANOR_LOG | M911OutputTarget.SYSTEM_LOG, M911EventCategory.MANAGEMENT, "Event logging initialized.");
            return true;
        }

        public void M9LogError(M911OutputTarget target, M911EventCategory category, string format, params object[] args)
        {
            // string.Format runs before routing, so a format string whose placeholders do not
            // match args throws FormatException here, outside M911Log's handlers.
            string output = string.Format(format, args);
            M911Log(output, target, System.Diagnostics.EventLogEntryType.Error, category);
        }

        public void M9LogWarning(M911OutputTarget target, M911EventCategory category, string format, params object[] args)
        {
            // Same path as M9LogError with the Warning type, which turns the console tag yellow.
            string output = string.Format(format, args);
            M911Log(output, target, System.Diagnostics.EventLogEntryType.Warning, category);
        }

        public void M9LogInformation(M911OutputTarget target, M911EventCategory category, string format, params object[] args)
        {
            string output = string.Format(format, args);
            // Information entries print their console tag in gray, like any type other than
            // Warning or Error.
            M911Log(output, target, System.Diagnostics.EventLogEntryType.Information, category);
        }


        /// <summary>
        /// Writes a message to the selected outputs.
        /// </summary>
        /// <param name="output"></param>
        /// <param name="target"></param>
        /// <param name="type">
        /// Information, Warning, Error
        /// Default: Information</param>
        /// <param name="category">
        /// map to Ux9DBManager.DataManagerSummaryCategory
        /// Default: MANAGEMENT category
        /// </param>
        public void M911Log(string output, M911OutputTarget target,
				System.Diagnostics.EventLogEntryType type, M911EventCategory category)
        {
            // The console branch sits outside the try block, so a failure while writing to the
            // console is not caught by the handlers below.
            if ((target & M911OutputTarget.CONSOLE) != 0 || m_logAllEventsToConsole)
            {
                // The lock keeps the colour changes and both writes of one message together when
                // several threads log at once.
                lock (consoleLock)
                {
                    Console.ForegroundColor = type == EventLogEntryType.Warning ? ConsoleColor.Yellow : (type == EventLogEntryType.Error ? ConsoleColor.Red : ConsoleColor.Gray);
                    Console.Write("[{0}] ", type);
                    Console.ForegroundColor = ConsoleColor.Gray;
                    // Example: a warning "Disk low" prints "[Warning] " in yellow, then "[current
                    // time] Disk low", a newline and "M911> ".
                    Console.Write("[{0}] {1}\n{2}", DateTime.Now, output, m_prompt);
                }
            }

            try
            {
                if ((target & M911OutputTarget.MELVANOR_LOG) != 0)
                {
                    string srcString = M9_LOG_MELVANOR_SERVER_CUSTOM;
                    if (m_appName == EVENTLOG_SOURCE_MANAGER)
                    {
                        srcString = M9_LOG_MELVANOR_MANAGER_CUSTOM;
                    }

                    // Equivalent to category != DEBUG || m_logDiagnostics: DEBUG entries reach
                    // this log only while diagnostics are enabled.
                    if ((M911EventCategory.DEBUG != category) ||
                        ((M911EventCategory.DEBUG == category) && (m_logDiagnostics)))
                    {
                        // The event id is always 0, and the category enum's numeric value is
                        // written as the event category.
                        EventLog.WriteEntry(srcString, output, type, 0, (short)category);
                    }
                }
                // No DEBUG filter applies here; the write needs m_logSys set by a StartLogging
                // call that returned true, otherwise the resulting exception lands in the last
                // catch and is reported on the console.
                if ((target & M911OutputTarget.SYSTEM_LOG) != 0)
                {
                    // Source is reassigned on the shared instance for every write, based on the
                    // current m_appName; the lock keeps each write with the source it set.
                    lock (logSysLock)
                    {
                        m_logSys.Source = M9_LOG_MELVANOR_SERVER_SOURCE;
                        if (m_appName == EVENTLOG_SOURCE_MANAGER)
                        {
                            m_logSys.Source = M9_LOG_MELVANOR_MANAGER_SOURCE;
                        }
                        m_logSys.WriteEntry(output, type);
                    }
                }
            }
            catch (ArgumentNullException ane)
            {
                // Failures are reported with target CONSOLE only, so the nested call skips both
                // event-log branches and cannot re-enter these handlers through them.
                M9LogError(M911OutputTarget.CONSOLE, M911EventCategory.EVENTLOG, "WriteEntry ArgumentNullException caught: Source {0}, Message {1}", ane.Source, ane.Message);
            }
            catch (InvalidOperationException anf)
            {
                M9LogError(M911OutputTarget.CONSOLE, M911EventCategory.EVENTLOG, "WriteEntry InvalidOperationException caught: Source {0}, Message {1}", anf.Source, anf.Message);
            }
            catch (InvalidEnumArgumentException iee)
            {
                M9LogError(M911OutputTarget.CONSOLE, M911EventCategory.EVENTLOG, "WriteEntry InvalidEnumArgumentException caught: Source {0}, Message {1}", iee.Source, iee.Message);
            }
            catch (Win32Exception w32e)
            {
                M9LogError(M911OutputTarget.CONSOLE, M911EventCategory.EVENTLOG, "WriteEntry Win32Exception caught: Source {0}, Message {1}", w32e.Source, w32e.Message);
            }
            catch (Exception e)
            {
                // The general handler has to come last, because C# rejects a catch of a base
                // exception type placed before a catch of a type derived from it.
                M9LogError(M911OutputTarget.CONSOLE, M911EventCategory.EVENTLOG, "WriteEntry Exception caught: Source {0}, Message {1}", e.Source, e.Message);
            }
        }


        /// <summary>
        /// static method for calling WriteEntry from a static context
        /// </summary>
        /// <param name="output"></param>
        /// <param name="target"></param>
        /// <param name="type">
        /// Information, Warning, Error
        /// Default: Information</param>
        /// <param name="category">
        /// map to Ux9DBManager.DataManagerSummaryCategory
        /// Default: MANAGEMENT category
        /// </param>
        public static void M911LogS(string output, M911OutputTarget target = M911OutputTarget.MELVANOR_LOG,
                                   System.Diagnostics.EventLogEntryType type = EventLogEntryType.Information, M911EventCategory category = M911EventCategory.MANAGEMENT)
        {
            // Gives static code the same routing as M911Log; with only a message given, it goes to
            // the Mobile-911 log as Information in the MANAGEMENT category.
            if ((target & M911OutputTarget.CONSOLE) != 0 || m_logAllEventsToConsole)
            {
                lock (consoleLock)
                {
                    Console.ForegroundColor = type == EventLogEntryType.Warning ? ConsoleColor.Yellow : (type == EventLogEntryType.Error ? ConsoleColor.Red : ConsoleColor.Gray);
                    Console.Write("[{0}] ", type);
                    Console.ForegroundColor = ConsoleColor.Gray;
                    Console.Write("[{0}] {1}\n{2}", DateTime.Now, output, m_prompt);
                }
            }

            try
            {
                if ((target & M911OutputTarget.MELVANOR_LOG) != 0)
                {
                    string srcString = M9_LOG_MELVANOR_SERVER_CUSTOM;
                    if (m_appName == EVENTLOG_SOURCE_MANAGER)
                    {
                        srcString = M9_LOG_MELVANOR_MANAGER_CUSTOM;
                    }

                    if ((M911EventCategory.DEBUG != category) ||
                        ((M911EventCategory.DEBUG == category) && (m_logDiagnostics)))
                    {
                        EventLog.WriteEntry(srcString, output, type, 0, (short)category);
                    }
               }
                if ((target & M911OutputTarget.SYSTEM_LOG) != 0)
                {
                    // Shares logSysLock with M911Log, so static and instance writers never
                    // interleave their source assignments on m_logSys.
                    lock (logSysLock)
                    {
                        m_logSys.Source = M9_LOG_MELVANOR_SERVER_SOURCE;
                        if (m_appName == EVENTLOG_SOURCE_MANAGER)
                        {
                            m_logSys.Source = M9_LOG_MELVANOR_MANAGER_SOURCE;
                        }
                        m_logSys.WriteEntry(output, type);
                    }
                }
            }
            catch (Exception e)
            {
                // One handler covers every failure and writes straight to the console, without the
                // colour, trailing newline or prompt that M911Log's reports get.
                Console.Write("[Error] [{2}] WriteEntry (Static) Exception caught: Source {0}, Message {1}", e.Source, e.Message, System.DateTime.Now);
            }
        }

        /// <summary>
        /// Clears out the Mobile-911 event log and its event sources
        /// </summary>
        private static void clearLog()
        {
            // Each delete is guarded by an existence check, so clearLog works where some or none
            // of these logs and sources were ever created.
            if (EventLog.Exists(M9_LOG_MELVANOR_LOG_NAME))
            {
                EventLog.Delete(M9_LOG_MELVANOR_LOG_NAME);
            }
            // A second log named "M911" is removed as well when present.
            if (EventLog.Exists("M911"))
            {
                EventLog.Delete("M911");
            }
            // Removing the Application-log sources makes the next StartLogging recreate them and
            // return false again, so one more restart follows a reset.
            if (EventLog.SourceExists(M9_LOG_MELVANOR_SERVER_SOURCE))
            {
                EventLog.DeleteEventSource(M9_LOG_MELVANOR_SERVER_SOURCE);
            }
            if (EventLog.SourceExists(M9_LOG_MELVANOR_MANAGER_SOURCE))
            {
                EventLog.DeleteEventSource(M9_LOG_MELVANOR_MANAGER_SOURCE);
            }
            // The custom sources are deleted separately, since deleting the Mobile-911 log above
            // does not run these source checks.
            if (EventLog.SourceExists(M9_LOG_MELVANOR_SERVER_CUSTOM))
            {
                EventLog.DeleteEventSource(M9_LOG_MELVANOR_SERVER_CUSTOM);
            }
            if (EventLog.SourceExists(M9_LOG_MELVANOR_MANAGER_CUSTOM))
            {
                EventLog.DeleteEventSource(M9_LOG_MELVANOR_MANAGER_CUSTOM);
            }
        }

        /// <summary>
        /// Static field initializers create both locks before any static field is first read, so
        /// they exist even though they are declared last.
        /// </summary>
        private static object consoleLock = new object();
        /// <summary>
        /// Guards the shared m_logSys so one thread cannot change its Source between another
        /// thread's assignment and write.
        /// </summary>
        private static object logSysLock = new object();

    }
}
