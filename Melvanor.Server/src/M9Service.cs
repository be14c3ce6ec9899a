using System.Threading;
using System.ServiceProcess;
using Melvanor.Common;
using Melvanor.Common.SQLite;

namespace Melvanor.Server
{
    /// <summary>
    /// Hosts the server as a Windows service. OnStart and OnStop are empty, and startup runs on a
    /// separate thread.
    /// </summary>
    class M9Service : ServiceBase
    {
        private static M911StatusAndDiagnostics M911LogInformation = null;
        private static M911StatusAndDiagnostics M911LogWarning = null;
        private static M911StatusAndDiagnostics M911LogError = null;
        private static M9ServerConfiguration m_m9ServerConfiguration = null;
        private static M9StatusAndDiagnostics m_m9StatusAndDiagnostics = null;
        private static M9SQLiteInterface m_m9SQLiteInterface = null;
        private static MobileClientService m_mobileClientService = null;
        private static ServiceBase m_thisService = null;

        // For future use with Service class (i.e. for full blown Windows Service on server)
        protected override void OnStart(string[] args)
        {
        }

        protected override void OnStop()
        {
        }

        /// <summary>
        /// Run blocks until the service stops. Only after that are the communication services torn
        /// down.
        /// </summary>
        public static bool startServices()
        {
            // Initialization runs in parallel with Run, so it can call Stop on the service object
            // if it fails; the object is made before that thread starts.
            m_thisService = new M9Service();
            Thread initServicesThread = new Thread(new ThreadStart(initServices));
            initServicesThread.Start();

            Run(m_thisService);   // call ServiceBase.Run to initialize M9Service

            stopCommunicationsServices();

            return true;
        } 

        public static void initServices()
        {
            if (!initializeServices())
            {
                m_thisService.Stop();
            }
        } 

        /// <summary>
        /// Steps run in order and each one relies on the one before it. Logging comes first, then
        /// configuration, which later steps read through static properties.
        /// </summary>
        public static bool initializeServices()
        {
            // create StatusAndDiagnostics and set up logging
            m_m9StatusAndDiagnostics = new M9StatusAndDiagnostics();
            M911LogInformation = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
            M911LogWarning = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogWarning);
            M911LogError = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogError);

            if (!m_m9StatusAndDiagnostics.StartLogging("Server", false))
            {
                return false;
            }

            // Initial/Mandatory step to initialized M9ServerConfiguration with current configurations
            m_m9ServerConfiguration = new M9ServerConfiguration();
            if (!m_m9ServerConfiguration.InitializeServerConfiguration(m_m9StatusAndDiagnostics, true))
            {
                return false;
            }

            if (M9ServerConfiguration.BridgeConfiguration.UseDiscovery)
            {
                // Discovery results are fetched before the communication services start.
                SasamatBridge.SasamatBridgeDiscoverer.Singleton.GetAllEndpoints();
            }

            if (!initDB())
            {
                return false;
            }

            if (!SasamatService.StartSasamatService(m_m9StatusAndDiagnostics))
            {
                return false;
            }

            // If the web server fails, the bridge service that has already started is stopped
            // again.
            if (!startWebServer())
            {
                SasamatService.StopSasamatService();
                return false;
            }

            return true;
        }

        private static bool initDB()
        {
            string path = System.IO.Path.Combine(M9ServerConfiguration.ServerInstallPath, M9ServerConfiguration.SQlitePath);

            m_m9SQLiteInterface = new M9SQLiteInterface(path, M9ServerConfiguration.SQliteFilename);

            // Client event management is set up only after the database opens, because it is
            // handed the live SQLite interface.
            if (m_m9SQLiteInterface.initSQL(m_m9StatusAndDiagnostics))
            {
                // Init M9ClientCommunications for call event queue management
                M9ClientCommunications.InitClientEventManagement(m_m9SQLiteInterface, m_m9StatusAndDiagnostics);
                return true;
            }

            return false;
        }

        private static bool startWebServer()
        {
            m_mobileClientService = new MobileClientService(m_m9SQLiteInterface, m_m9StatusAndDiagnostics);

            return m_mobileClientService.StartMobileClientService();
        }

        /// <summary>
        /// Initialization may have stopped before creating the client service or database; what
        /// was not created is skipped.
        /// </summary>
        private static void stopCommunicationsServices()
        {
            SasamatService.StopSasamatService();
            m_mobileClientService?.StopMobileClientService();
            M9ClientCommunications.RemoveTimers();
            m_m9SQLiteInterface?.closeSQL();
        }
    }
}
