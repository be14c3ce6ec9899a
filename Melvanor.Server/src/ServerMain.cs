/*
 * Starts the server either as a Windows service through M9Service or in console mode through
 * M9Console, depending on a single command-line argument. It first sets the working directory to
 * the executable's folder. If start fails, it reports the error and waits for Enter before
 * exiting.
 */
using System;
using Melvanor.Common;
using Melvanor.Common.SQLite;
using System.IO;

namespace Melvanor.Server
{
    class ServerMain
    {
        /// <summary>
        /// Service mode is the default; only a lone "console" or "resetevents" argument switches it
        /// off.
        /// </summary>
        private static bool _runtimeTypeIsService = true;
        private static string _serverVersion;

        public ServerMain()
        {
        }

        // Entry point for the Mobile-911 server.   
        // It can be run as a console application by using parameter string "console"
        // or it can be installed and run as a Windows Service
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);

            _serverVersion = "2.5.0";

            bool resetSavedEvents = false;

            if (args.Length == 1)
            {
                if (args[0] == "console")
                {
                    _runtimeTypeIsService = false;
                }
                else if (args[0] == "resetevents")
                {
                    _runtimeTypeIsService = false;
                    // resetevents also runs in console mode and asks M9Console to reset saved
                    // events.
                    resetSavedEvents = true;
                }
            }

            // Relative paths used later then resolve against the executable's folder rather than
            // the launching directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            if (!start(resetSavedEvents))
            {
                // A failed reset run skips the startup error report and only waits for Enter.
                if (!resetSavedEvents)
                {
                    M9StatusAndDiagnostics m9StatusAndDiagnostics = new M9StatusAndDiagnostics();

                    m9StatusAndDiagnostics.M9LogError(M911OutputTarget.CONSOLE_LOG_AND_EVENTLOG, M911EventCategory.M911_STARTUP,
                              "ERROR starting Mobile-911 server.");
                    Console.WriteLine("ERROR setting up Mobile-911 Server");
                }

                Console.WriteLine("Press Enter key to exit...");
                Console.ReadLine();
            }

            // The exit code is 0 whether or not the start succeeded.
            Environment.Exit(0);
        }

        private static bool start(bool resetEvents)
        {
            return _runtimeTypeIsService ? M9Service.startServices() : M9Console.startConsole(_serverVersion, resetEvents);
        }

        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Console.WriteLine("exit");
        }
    }
}
