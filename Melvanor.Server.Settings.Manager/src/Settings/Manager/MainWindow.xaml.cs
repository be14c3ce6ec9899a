/*
 * Gives an administrator one window to edit server settings, manage registered devices, stored
 * event data, report entries and membership users, and restart the server's Windows service.
 * Window_Loaded must run first and in order: it checks admin rights, starts logging, loads the
 * configuration, opens the SQLite database, builds the report and user lists, then copies
 * configuration values into the controls. After that, each button either passes raw field text to
 * SettingsManagerFormHandler, writes configuration, or changes the database or membership store
 * and then rebuilds the affected list from it. Both the report and user lists follow one pattern:
 * a remembered name picks the entry to reselect after each rebuild, and an empty name selects the
 * first entry.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web.Security;
using Melvanor.Common;
using Melvanor.Common.SQLite;

namespace Melvanor.Server.Settings.Manager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Name of the Windows service that restartMelvanorService opens through ServiceController;
        /// it has to match the installed service name or every status call fails.
        /// </summary>
        private const string MELVANOR_SERVER = "Melvanor.Server";

        // Constants for events handling settings.
        private const int EVENT_MAXQUEUE_DEFAULT = 100;
        /// <summary>
        /// These defaults reach the configuration only through the text boxes:
        /// ResetToDefaults_Click writes them there, and nothing is stored until
        /// SaveStoredEvents_Click passes the text on.
        /// </summary>
        private const int EVENT_TIMETOLIVE_DEFAULT = 4320;          // 3 Days
        private const int EVENT_PURGEINTERVAL_DEFAULT = 15;         // 15 Minutes
        /// <summary>
        /// Report name to reselect when GetReportConfig rebuilds the list. Empty means the first
        /// report returned. If no entry matches, the rebuild assigns no new selection.
        /// </summary>
        private string m_selectedReportName = "";
        /// <summary>
        /// User name to reselect when GetUserConfig rebuilds the list, with the same
        /// empty-means-first rule. ManageUsersListView_SelectionChanged also updates it whenever
        /// the view's selection changes.
        /// </summary>
        private string m_selectedUserName = "";

        /// <summary>
        /// Delegates around the three log methods of m_m9StatusAndDiagnostics, called like methods
        /// with a target, a category and text. They stay null until Window_Loaded assigns them.
        /// </summary>
        private M911StatusAndDiagnostics M911LogInformation;
        private M911StatusAndDiagnostics M911LogWarning;
        private M911StatusAndDiagnostics M911LogError;

        /// <summary>
        /// Created in Window_Loaded and handed to the form handler. Most settings are read through
        /// static members of M9ServerConfiguration rather than through this instance.
        /// </summary>
        public M9ServerConfiguration  m_m9ServerConfiguration;
        public M9StatusAndDiagnostics m_m9StatusAndDiagnostics;
        /// <summary>
        /// Every device, stored event and report call goes through this interface. It is opened in
        /// Window_Loaded before any list is filled.
        /// </summary>
        private M9SQLiteInterface     m_m9SQLiteInterface;

        /// <summary>
        /// Receives the raw text of the web server and stored event fields. It is built only after
        /// the configuration has loaded, because its constructor takes that configuration.
        /// </summary>
        private SettingsManagerFormHandler formHandler;

        /// <summary>
        /// Bound to the list views and rebuilt in place, never replaced, by GetReportConfig and
        /// GetUserConfig.
        /// </summary>
        public ReportConfigListData m_reportListData;
        public UserListData m_userListData;


        /// <summary>
        /// Only builds the XAML controls; all data loading waits for Window_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each step depends on the one before it. Logging exists before configuration init, which
        /// receives the diagnostics object. The configuration supplies the database path. The
        /// database must be open before the lists and the form are filled. Any failed step ends the
        /// process with exit code 0.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // If user is not Administrator, Exit.
            //
            if (!IsUserAdministrator())
            {
                // Environment.Exit ends the process at once, so none of the setup below runs for a
                // non-administrator.
                MessageBox.Show("The Mobile-911 Server Settings Manager requires administrator rights to run.");
                System.Environment.Exit(0);
            }

            //------------------------------------------
            //  Initialize m_m9StatusAndDiagnostics;
            //------------------------------------------
            m_m9StatusAndDiagnostics = new M9StatusAndDiagnostics();

            // Wrapping the log methods as delegates lets the rest of the window log with a single
            // call.
            M911LogInformation = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogInformation);
            M911LogWarning = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogWarning);
            M911LogError = new M911StatusAndDiagnostics(m_m9StatusAndDiagnostics.M9LogError);



            // Set Window Title to inlcude version about 
            //
            Title += " v" + Version.ThisBuild;

            // A false return ends the process before the configuration is read.
            if (!m_m9StatusAndDiagnostics.StartLogging("Manager", false))
                System.Environment.Exit(0);

            //------------------------------------------
            //  Initialize m_m9ServerConfiguration
            //------------------------------------------
            m_m9ServerConfiguration = new M9ServerConfiguration();
            // The static configuration properties read below hold loaded values only after this
            // call succeeds.
            if (!m_m9ServerConfiguration.InitializeServerConfiguration(m_m9StatusAndDiagnostics, false))
                System.Environment.Exit(0);            
            
            // Enable or disable console logging (stdout).
            //
            M9StatusAndDiagnostics.LogAllEventsToConsole = M9ServerConfiguration.LogAllEventsToConsole;
            // These switches are static, so they apply to every M9StatusAndDiagnostics user in
            // this process, not just this window.
            M9StatusAndDiagnostics.LogDiagnostics = M9ServerConfiguration.LogDiagnostics;

            //------------------------------------------
            //  Initialize m_m9SQLiteInterface
            //------------------------------------------
            m_m9SQLiteInterface = new M9SQLiteInterface(System.IO.Path.Combine(M9ServerConfiguration.ServerInstallPath, M9ServerConfiguration.SQlitePath), M9ServerConfiguration.SQliteFilename);
            // The database folder is ServerInstallPath combined with SQlitePath, and the file name
            // is passed separately. A failed open ends the process.
            if (!m_m9SQLiteInterface.initSQL(m_m9StatusAndDiagnostics))
                System.Environment.Exit(0);

            // Both save handlers dereference formHandler, so it has to exist before the form can
            // be used.
            formHandler = new SettingsManagerFormHandler(m_m9ServerConfiguration);

            //------------------------------------------
            //  Initialize m_reportListData
            //------------------------------------------
            m_reportListData = new ReportConfigListData();
            // GetReportConfig also sets ItemsSource and the initial selection on the view.
            GetReportConfig();
            ManageReportsListView.DataContext = m_reportListData;


            //------------------------------------------
            //  Initialize m_userListData
            //------------------------------------------
            m_userListData = new UserListData();
            // Users come from the configured Membership provider, not directly from
            // m_m9SQLiteInterface.
            GetUserConfig();
            ManageUsersListView.DataContext = m_userListData;


            // Runs last because it reads both the loaded configuration and the open database.
            initializeForm();
        }

        /// <summary>
        /// Web Server Config:  Data entered into the Web Server IP Address and Port fields is
        /// saved when the save web server button is clicked.
        /// </summary>
        private void SaveWebServer_Click(object sender, RoutedEventArgs e)
        {
            // The text goes on unparsed; conversion and storage happen in handleWebAddress.
            var webAddress = WebAddress.Text;
            var webPort = WebPort.Text;

            formHandler.handleWebAddress(webAddress, webPort);
        }

        /// <summary>
        /// Mobile 911 Bridge Config:  Data entered into the Autodiscover and Manually Configure fields is
        /// saved when the save mobile 911 bridge button is clicked.
        /// </summary>
        private void SaveW911Bridge_Click(object sender, RoutedEventArgs e)
        {
            //------------------------------------------------
            // Get configuration from form.
            //------------------------------------------------

            M9ServerConfiguration.BridgeConfiguration.UseDiscovery = autoDiscoverChkBox.IsChecked == true;      

            // Write Bridge Address List to configuration file (win911Bridge)
            //
            if (M9ServerConfiguration.WriteObjectToXMLFile("win911Bridge", M9ServerConfiguration.BridgeConfiguration))
                MessageBox.Show("The Mobile-911 bridge information has been saved.");
            else
                MessageBox.Show("Problem saving the Mobile-911 bridge information.");
        }

        /// <summary>
        /// Stored Event Config:  Data entered into the Event Max Queue, Event Time To Live, and Event Purge Interval
        /// fields is saved when the save stored events button is clicked.
        /// </summary>
        private void SaveStoredEvents_Click(object sender, RoutedEventArgs e)
        {
            // All three values are passed as raw text; handleStoredEvents decides how they are
            // parsed and saved.
            var maxQueue = EventMaxQueue.Text;
            var timeToLive = EventTimeToLive.Text;
            var purgeInterval = EventPurgeInterval.Text;

            formHandler.handleStoredEvents(maxQueue, timeToLive, purgeInterval);
        }

        /// <summary>
        /// Copies the current configuration into the controls and fills the device and stored event
        /// lists. Window_Loaded calls it once.
        /// </summary>
        private void initializeForm()
        {
            //
            // Web Server
            //

            WebAddress.Text = M9ServerConfiguration.WebServerIPAddress;
            // The port is numeric in the configuration and shown as text here.
            WebPort.Text = M9ServerConfiguration.WebServerPort.ToString();

            //
            // Mobile 911 Real-Time View
            //

            autoDiscoverChkBox.IsChecked = M9ServerConfiguration.BridgeConfiguration.UseDiscovery;
            // The two check boxes are set as opposites, so exactly one starts checked.
            manuallyConfigureChkBox.IsChecked = !M9ServerConfiguration.BridgeConfiguration.UseDiscovery;
            // The list view is bound to the configuration's own address list, so changes to that
            // list are what the bridge save writes out.
            BridgeAddresses.ItemsSource = M9ServerConfiguration.BridgeConfiguration.Addresses;

            //
            // Stored Events
            //

            EventMaxQueue.Text = M9ServerConfiguration.EventMaxQueue.ToString();
            // Numbers are shown with ToString and come back as text through
            // SaveStoredEvents_Click.
            EventTimeToLive.Text = M9ServerConfiguration.EventTimeToLive.ToString();
            EventPurgeInterval.Text = M9ServerConfiguration.EventPurgeInterval.ToString();

            //
            // Mobile 911 Devices
            //
            populateRegisteredClients();

            //
            // Database
            //
            populateStoredEvents();
        }

        //
        // Mobile 911 Devices
        //

        private void RemoveClient_Click(object sender, RoutedEventArgs e)
        {
            // Items are the strings built by populateRegisteredClients. With nothing selected,
            // SelectedItem is null and the handler returns.
            string client = (string)RegisteredClients.SelectedItem;
            
            if (client == null)
                return;

            // "deviceType: XXXX-XXXX-XXXX"
            //
            var deviceInfo = client.Split(':');
            // Element 1 after the split, trimmed, is the device key. Example: "Phone: AB12-CD34"
            // splits into "Phone" and " AB12-CD34", and the key removed is "AB12-CD34".
            m_m9SQLiteInterface.RemoveDeviceInfo(deviceInfo[1].Trim());

            // The list is cleared first because populateRegisteredClients only appends.
            RegisteredClients.Items.Clear();
            populateRegisteredClients();
        }

        private void populateRegisteredClients()
        {
            // Entries are read as key/value pairs: the key is the device id, and the value carries
            // deviceType.
            var device_info = m_m9SQLiteInterface.GetDeviceInfo();
            string item;
            foreach (var device in device_info)
            {
                item = device.Value.deviceType + ": " + device.Key;
                // Appends without clearing; callers clear the list first to avoid duplicates.
                RegisteredClients.Items.Add(item);
            }
        }

        private void RemoveAll_Click(object sender, RoutedEventArgs e)
        {
            // The database is cleared first, then the on-screen list, so the view matches the
            // now-empty table.
            m_m9SQLiteInterface.ClearDeviceInfo();
            RegisteredClients.Items.Clear();
        }

        /// <summary>
        /// Copies the device id of the selected entry to the clipboard, meaning the text after the
        /// first ':' trimmed, or the whole string if there is no colon.
        /// </summary>
        private void CopyCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            // Return if there are no items in the list box.
            //
            if (RegisteredClients.Items[RegisteredClients.SelectedIndex] == null)
                return;

            // "xxxx-xxxx-xxxx"
            string deviceId = RegisteredClients.Items[RegisteredClients.SelectedIndex].ToString();

            if (String.IsNullOrEmpty(deviceId))
                return;

            // Example: "Tablet: 12-34" has its colon at index 6, so i is 7, Substring gives "
            // 12-34", and Trim leaves "12-34".
            int i = (deviceId.IndexOf(':') == -1) ? 0 : deviceId.IndexOf(':') + 1;

            deviceId = deviceId.Substring(i).Trim();
            Clipboard.SetText(deviceId);
        }

        private void CopyCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The copy command is enabled only while an item is selected, which keeps
            // CopyCmdExecuted from running on an empty selection.
            e.CanExecute = RegisteredClients.SelectedItems.Count > 0;
        }

        //
        // Database
        //

        private void populateStoredEvents()
        {
            // Each pair maps a key to a count and becomes one line. Example: a key "Alarms" with
            // value 12 shows as "Alarms: 12 items".
            var event_summary = m_m9SQLiteInterface.GetEventDataSummary();
            foreach (var item in event_summary)
            {
                string events = item.Key + ": " + item.Value + " items";
                // Appends only; Refresh_Click clears the list before calling this.
                StoredEvents.Items.Add(events);
            }
        }

        private void ClearAllStoredEvents_Click(object sender, RoutedEventArgs e)
        {
            // The database is cleared first, then the list, so the view does not show rows that no
            // longer exist.
            m_m9SQLiteInterface.ClearEventData();
            StoredEvents.Items.Clear();

        }

        /// <summary>
        /// Rereads both lists from the database. Both are cleared first because the populate
        /// methods append.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            //
            // Mobile 911 Devices
            //
            RegisteredClients.Items.Clear();

            //
            // Database
            //
            StoredEvents.Items.Clear();

            //
            // Refresh the data.
            //
            populateRegisteredClients();
            // The event summary is reloaded after the device list, from the same open database
            // connection object.
            populateStoredEvents();
        }

        private void ResetToDefaults_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only the text boxes change here; the defaults are saved only if the user then clicks
            // save.
            EventMaxQueue.Text = EVENT_MAXQUEUE_DEFAULT.ToString();
            EventTimeToLive.Text = EVENT_TIMETOLIVE_DEFAULT.ToString();
            EventPurgeInterval.Text = EVENT_PURGEINTERVAL_DEFAULT.ToString();
        }

        private void RestartMelvanor_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The outcome is both logged and shown to the user.
            bool success = restartMelvanorService();
            if (success)
            {
                // Success is logged as information and failure as a warning, both in the settings
                // category.
                M911LogInformation(M911OutputTarget.ALL, M911EventCategory.EventCategory_Setting, "The Mobile-911 server has been restarted.");
                MessageBox.Show("The Mobile-911 server has been restarted.");
            }
            else
            {
                M911LogWarning(M911OutputTarget.ALL, M911EventCategory.EventCategory_Setting, "Unable to restart the Mobile-911 server.");
                MessageBox.Show("Warning: Unable to restart the Mobile-911 server.");
            }
        }

        /// <summary>
        /// Stops the service unless it is already stopped or stopping, then starts it. Each wait
        /// allows up to 30 seconds. Stop errors are logged and shown, but the start is still
        /// attempted. It returns true only when Start and the wait for Running finish without an
        /// exception.
        /// </summary>
        private bool restartMelvanorService()
        {
            string errorMessage = null;
            ServiceController service = new ServiceController(MELVANOR_SERVER);
            // 30000 ms is 30 seconds, used for both the stop wait and the start wait.
            TimeSpan waitTime = TimeSpan.FromMilliseconds(30000);

            try
            {
                // Reading Status on a service name that does not exist throws
                // InvalidOperationException. The outer catch turns that into a false return before
                // any start attempt.
                if ((service.Status != ServiceControllerStatus.Stopped) && (service.Status != ServiceControllerStatus.StopPending))
                {
                    try
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, waitTime);
                    }
                    catch (System.ComponentModel.Win32Exception w32Exception)
                    {
                        errorMessage = string.Format("Stop Win32Exception caught: Source: {0}, Message: {1}", w32Exception.Source, w32Exception.Message);
                    }
                    catch (InvalidOperationException ioException)
                    {
                        errorMessage = string.Format("Stop InvalidOperationException caught: Source: {0}, Message: {1}", ioException.Source, ioException.Message);
                    }
                    catch (Exception ex)
                    {
                        errorMessage = string.Format("Stop Exception caught: Source: {0}, Message: {1}", ex.Source, ex.Message);
                    }
                    // errorMessage is reset after reporting so that the start phase's check sees
                    // only its own errors.
                    if (errorMessage != null)
                    {
                        M911LogError(M911OutputTarget.ALL, M911EventCategory.EventCategory_Setting, errorMessage);
                        MessageBox.Show(String.Format("Warning: Problem stopping the Mobile-911 server: {0}", errorMessage));
                        errorMessage = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Inner catches handle Stop and WaitForStatus, so this catch mainly covers the
                // status read.
                errorMessage = string.Format("Service Exception caught: Source: {0}, Message: {1}", ex.Source, ex.Message);
                MessageBox.Show(String.Format("Error: Service '{0}'\n{1}", MELVANOR_SERVER, errorMessage));
                return (false);
            }

            try
            {
                service.Start();
                // On timeout, WaitForStatus throws System.ServiceProcess.TimeoutException, which
                // the general catch below turns into a false return.
                service.WaitForStatus(ServiceControllerStatus.Running, waitTime);
                return (true);
            }
            catch (System.ComponentModel.Win32Exception w32Exception)
            {
                errorMessage = string.Format("Start Win32Exception caught: Source: {0}, Message: {1}", w32Exception.Source, w32Exception.Message);
            }
            catch (InvalidOperationException ioException)
            {
                errorMessage = string.Format("Start InvalidOperationException caught: Source: {0}, Message: {1}", ioException.Source, ioException.Message);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Start Exception caught: Source: {0}, Message: {1}", ex.Source, ex.Message);
            }
            // This is reached only through one of the catches, so the message is set. The dialog
            // reports the service status at that moment.
            if (errorMessage != null)
            {
                M911LogError(M911OutputTarget.ALL, M911EventCategory.EventCategory_Setting, errorMessage);
                MessageBox.Show(String.Format("Warning: Unable to start the Mobile-911 server.  Check the Mobile-911 event log for details. (Status {0})", service.Status));
            }
            return (false);
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role.
        /// Under UAC, an unelevated token reports false. Any exception also yields false.
        /// </summary>
        public bool IsUserAdministrator()
        {
            bool isAdmin;
            string errorMessage;

            try
            {
                //get the currently logged in user
                var user = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException ex)
            {
                errorMessage = string.Format("IsUserAdministrator UnauthorizedAccessException: Source: {0}, Message: {1}", ex.Source, ex.Message);
                M911LogError(M911OutputTarget.ALL, M911EventCategory.EventCategory_Setting, errorMessage);
                isAdmin = false;
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("IsUserAdministrator Exception: Source: {0}, Message: {1}", ex.Source, ex.Message);
                M911LogError(M911OutputTarget.ALL, M911EventCategory.EventCategory_Setting, errorMessage);
                isAdmin = false;
            }
            // Window_Loaded exits the process when this returns false.
            return (isAdmin);
        }

        /// <summary>
        /// Rebuilds m_reportListData from the database. It selects the first report whose name
        /// equals m_selectedReportName, or the first report if that name is empty. Example: for
        /// reports A, B, C with "B" remembered, B is selected; with "", A is selected and "A"
        /// becomes the remembered name.
        /// </summary>
        private void GetReportConfig()
        {
            // Pairs map report name to report number.
            var reportConfig = m_m9SQLiteInterface.GetReportConfig();
            m_reportListData.Clear();
            bool firstNamePresent = false;
            foreach (var entry in reportConfig)
            {
                var report = new Report()
                {
                    ReportName = entry.Key,
                    ReportNumber = entry.Value
                };
                // firstNamePresent limits each rebuild to a single selection, even if two entries
                // match.
                if (firstNamePresent == false && ((m_selectedReportName == "") || (m_selectedReportName == entry.Key)))
                {
                    firstNamePresent = true;
                    m_reportListData.SelectedReport = report;
                    m_selectedReportName = entry.Key;
                }
                m_reportListData.Add(report);
            }
            // ItemsSource and SelectedItem are reassigned so the view shows the rebuilt list and
            // its selection.
            ManageReportsListView.ItemsSource = m_reportListData;
            ManageReportsListView.SelectedItem = m_reportListData.SelectedReport;
        }

        /// <summary>
        /// Opens a blank report dialog. On OK it inserts the report and reloads the list with the
        /// new report selected. On cancel the list is left untouched.
        /// </summary>
        private void AddReport_Click(object sender, RoutedEventArgs e)
        {
            ReportDetails reportDetails = new ReportDetails(this.m_m9SQLiteInterface);
            // Default Report Values
            reportDetails.ReportName = "";
            // Cleared before the dialog; only an OK sets the new name as the selection target.
            m_selectedReportName = "";

            if (reportDetails.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                m_selectedReportName = reportDetails.ReportName;
                // The dialog is given the database interface, and its name and number are inserted
                // as entered.
                m_m9SQLiteInterface.InsertReportConfig(reportDetails.ReportName, reportDetails.ReportNumber);
                GetReportConfig();
            }
        }

        /// <summary>
        /// Opens the dialog filled with the selected report. On OK, an unchanged name updates that
        /// row's number in place. A changed name removes the old row and inserts a new one, because
        /// the name is the key passed to UpdateReportConfig.
        /// </summary>
        private void EditReport_Click(object sender, RoutedEventArgs e)
        {
            // An empty list returns before SelectedReport is read.
            if (m_reportListData.Count == 0)
                return;

            ReportDetails reportDetails = new ReportDetails(m_m9SQLiteInterface);
            m_selectedReportName = "";
            Report report = m_reportListData.SelectedReport;
            reportDetails.ReportName = report.ReportName;
            reportDetails.ReportNumber = report.ReportNumber;

            if (reportDetails.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The new name is the selection target, so after a rename GetReportConfig selects
                // the renamed report.
                m_selectedReportName = reportDetails.ReportName;
                if (reportDetails.ReportName == report.ReportName)
                     m_m9SQLiteInterface.UpdateReportConfig(reportDetails.ReportName, reportDetails.ReportNumber);
                else
                {
                    // The old name and number are removed first, so the renamed entry does not
                    // leave the old row behind.
                    m_m9SQLiteInterface.RemoveReportConfig(report.ReportName, report.ReportNumber);
                    m_m9SQLiteInterface.InsertReportConfig(reportDetails.ReportName, reportDetails.ReportNumber);
                }
                GetReportConfig();
            }
        }

        /// <summary>
        /// Asks for confirmation in a WinForms message box, then removes the selected report. The
        /// remembered name is cleared, so the rebuilt list selects its first entry.
        /// </summary>
        private void DeleteReport_Click(object sender, RoutedEventArgs e)
        {
            m_selectedReportName = "";
            if (m_reportListData.Count == 0)
                return;
            Report report = m_reportListData.SelectedReport;
            if (report != null)
            {
                // Only OK deletes; Cancel leaves the database and the list unchanged.
                if (System.Windows.Forms.MessageBox.Show("Delete report \"" + report.ReportName + "\"?", "", System.Windows.Forms.MessageBoxButtons.OKCancel)
                            == System.Windows.Forms.DialogResult.OK)
                {
                    m_m9SQLiteInterface.RemoveReportConfig(report.ReportName, report.ReportNumber);
                    GetReportConfig();
                }
            }
        }

        /// <summary>
        /// Rebuilds m_userListData from Membership.GetAllUsers with the same selection rule as
        /// GetReportConfig, copying name, code and lockout state into each User.
        /// </summary>
        private void GetUserConfig()
        {
            // Uses whichever provider is configured as the default Membership provider.
            MembershipUserCollection u = Membership.GetAllUsers();
            m_userListData.Clear();
            bool firstNamePresent = false;
            // The cast assumes the configured membership provider returns MelvanorMembershipUser.
            // Any other user type throws here.
            foreach (MelvanorMembershipUser membershipUser in u)
            {
                var user = new User()
                {
                    UserName = membershipUser.UserName,
                    UserMelvanorCode = membershipUser.MelvanorCode,
                    UserLocked = membershipUser.IsLockedOut
                };
                // As with reports, only the first match or the first entry is selected.
                if (firstNamePresent == false && ((m_selectedUserName == "") || (m_selectedUserName == membershipUser.UserName)))
                {
                    firstNamePresent = true;
                    m_userListData.SelectedUser = user;
                    m_selectedUserName = membershipUser.UserName;
                }
                m_userListData.Add(user);
            }
            // Rebinding the view shows the rebuilt list and its selected user.
            ManageUsersListView.ItemsSource = m_userListData;
            ManageUsersListView.SelectedItem = m_userListData.SelectedUser;
        }

        /// <summary>
        /// Opens the new user dialog and creates the user through Membership. On success it reloads
        /// the list with the new user selected. Failures are shown as warnings, and the list is not
        /// reloaded.
        /// </summary>
        private void AddUser_Click(object sender, RoutedEventArgs e)
        {
            UserCredentials userCredentials = new UserCredentials(m_m9SQLiteInterface);
            m_selectedUserName = "";
            if (userCredentials.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The code goes through a static property on SQLiteMembershipProvider, set just
                // before CreateUser, whose standard signature has no parameter for it.
                SQLiteMembershipProvider.MelvanorCode = userCredentials.MelvanorCode;
                try
                {
                    MembershipCreateStatus status;
                    // Arguments are user name, password, e-mail "na", question "Q", answer "A",
                    // and approved true. A non-success status is reported without an exception.
                    Membership.CreateUser(userCredentials.UserName, userCredentials.Password, "na", "Q", "A", true, out status);
                    if (status != MembershipCreateStatus.Success)
                    {
                        ShowMessageBox(String.Format("Unable to create new user for {0} (MembershipCreateStatus: {1}).", userCredentials.UserName, status.ToString()), "Add User", MessageBoxImage.Warning);
                    }
                    else
                    {
                        m_selectedUserName = userCredentials.UserName;
                        GetUserConfig();
                    }
                }
                catch (Exception exception)
                {
                    ShowMessageBox("Unable to create user: " + exception.Message, "Create User", MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Deletes the selected user after confirmation and reloads the list. The remembered name
        /// is cleared, so the first user is selected afterwards.
        /// </summary>
        private void DeleteUser_Click(object sender, RoutedEventArgs e)
        {
            User user = m_userListData.SelectedUser;
            m_selectedUserName = "";
            if (user != null)
            {
                if (System.Windows.Forms.MessageBox.Show("Delete user  \"" + user.UserName + "\"?", "", System.Windows.Forms.MessageBoxButtons.OKCancel)
                        == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        // A throwing DeleteUser skips the reload, so the list keeps showing the
                        // user.
                        Membership.DeleteUser(user.UserName);
                        GetUserConfig();
                    }
                    catch (Exception ex)
                    {
                        ShowMessageBox("Unable to delete user: " + ex.Message, "Delete User", MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the list first, so the selected user reflects current membership data and the
        /// name tracked from the view's selection. It then applies whichever changes the dialog
        /// reports, each followed by its own reload.
        /// </summary>
        private void EditUser_Click(object sender, RoutedEventArgs e)
        {
            UserCredentialsEdit userCredentialsEdit = new UserCredentialsEdit(m_m9SQLiteInterface);
            GetUserConfig();
            User user = m_userListData.SelectedUser;
            if (user == null)
                return;
            userCredentialsEdit.UserName = user.UserName;
            userCredentialsEdit.MelvanorCode = user.UserMelvanorCode;
            userCredentialsEdit.UserLocked = user.UserLocked;
            if (userCredentialsEdit.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // The user is fetched fresh from Membership so the update works on the stored record,
            // not on the list's copy.
            MelvanorMembershipUser melvanorMembershipUser = (MelvanorMembershipUser)Membership.GetUser(user.UserName);

            // A failed code update returns before the lock step is considered.
            if (userCredentialsEdit.MelvanorCodeChanged)
            {
                try
                {
                    melvanorMembershipUser.MelvanorCode = userCredentialsEdit.MelvanorCode;
                    Membership.UpdateUser(melvanorMembershipUser);
                    m_selectedUserName = user.UserName;
                    GetUserConfig();
                }
                catch (Exception exception)
                {
                    ShowMessageBox("Unable to update user: " + exception.Message, "Change Mobile-911 Code", MessageBoxImage.Warning);
                    return;
                }
            }
            if (userCredentialsEdit.UserLockedChanged && userCredentialsEdit.UserLocked)
            {
                try
                {
                    melvanorMembershipUser.UnlockUser();
                    m_selectedUserName = user.UserName;
                    GetUserConfig();
                }
                catch (Exception exception)
                {
                    ShowMessageBox("Unable to update user: " + exception.Message, "Unlock User", MessageBoxImage.Warning);
                    return;
                }
            }
        }
        /// <summary>
        /// When the dialog reports a new password, ResetPassword generates a temporary password and
        /// returns it. That value serves as the old password for ChangePassword, which sets the
        /// chosen one. A false return or an exception is shown as a warning.
        /// </summary>
        private void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            User user = m_userListData.SelectedUser;
            if (user == null)
                return;
            UserCredentialsResetPassword userCredentialsResetPassword = new UserCredentialsResetPassword();
            userCredentialsResetPassword.UserName = user.UserName;
            userCredentialsResetPassword.ShowDialog();

            if (userCredentialsResetPassword.PasswordChanged)
            {
                try
                {
                    MembershipUser u = Membership.GetUser(user.UserName);
                    // ResetPassword is evaluated first, so the stored password has already changed
                    // even if ChangePassword then fails.
                    if (!u.ChangePassword(u.ResetPassword(), userCredentialsResetPassword.NewPassword))
                    {
                        ShowMessageBox("Unable to reset user password.", "Reset Password", MessageBoxImage.Warning);
                    }
                }
                catch (Exception exception)
                {
                    ShowMessageBox("Unable to reset user password: " + exception.Message, "Reset Password", MessageBoxImage.Warning);
                    return;
                }
            }
        }

        /// <summary>
        /// Shows a WPF message box with a single OK button, so the result is not needed.
        /// </summary>
        private void ShowMessageBox(string messageBoxText, string caption, MessageBoxImage icon)
        {
            MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, icon);
        }

        private void RegisteredClients_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Keeps m_selectedUserName in step with the view, so EditUser_Click and later reloads
        /// reselect the user that was clicked.
        /// </summary>
        private void ManageUsersListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ManageUsersListView.SelectedItem != null)
            {
                m_selectedUserName = ((User)this.ManageUsersListView.SelectedItem).UserName;
            }
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            int i = BridgeAddresses.SelectedIndex;
        }
    }
}
