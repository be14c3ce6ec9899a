/*
 * Forwards values entered in a settings form to an M9ServerConfiguration object and reports the
 * outcome in a Windows Forms message box. Each handler makes one setConfigItem call per setting,
 * passing a section name, a key, the entered value and a label string. A handler makes all of its
 * setConfigItem calls before showing any message, so one failed item does not stop the others from
 * being attempted. The configuration object is supplied once through the constructor and shared by
 * the handlers.
 */
using System.Windows.Forms;
using Melvanor.Common;

namespace Melvanor.Server.Settings.Manager
{
    public class SettingsManagerFormHandler
    {
        private readonly M9ServerConfiguration m_m9SC;
        /// <summary>
        /// Results of the most recent handleWebAddress call; they are overwritten on each call and
        /// read only by that method.
        /// </summary>
        private bool m_addrSaved;
        private bool m_portSaved;

         public SettingsManagerFormHandler(M9ServerConfiguration m9ServerConfiguration)
        {
            m_m9SC = m9ServerConfiguration;
        }

        public void handleWebAddress(string webServerAddress, string webServerPort)
        {
            m_addrSaved = m_m9SC.setConfigItem("webServer",
                                               "webServerIPAddress",
                                               webServerAddress,
                                               "IP Address");           
            
            m_portSaved = m_m9SC.setConfigItem("webServer",
                                               "webServerPort",
                                               webServerPort,
                                               "Port Number");
            // Both items were attempted under the "webServer" section whether or not the first one
            // succeeded, and the two results now choose which message appears.
            showAddrMessageBox("Web Server", m_addrSaved, m_portSaved);
        }

        public void handleWIN911Bridge(string win911Address, string win911Port)
        {   
        }

        public void handleStoredEvents(string eventMaxQueue, string eventTimeToLive, string eventPurgeInterval)
        {
            bool eventQueueMaxSaved = m_m9SC.setConfigItem("eventData",
                                               "eventMaxQueue",
                                               eventMaxQueue,
                                               "Max Events");

            bool eventTimeToLiveSaved = m_m9SC.setConfigItem("eventData",
                                               "eventTimeToLive",
                                               eventTimeToLive,
                                               "Time to Live");

            bool eventPurgeIntervalSaved = m_m9SC.setConfigItem("eventData",
                                               "eventPurgeInterval",
                                               eventPurgeInterval,
                                               "Purge Interval");

            // The message is combined: if any of the three values was not saved, the warning is
            // shown without saying which one failed.
            if (eventQueueMaxSaved && eventTimeToLiveSaved && eventPurgeIntervalSaved)
            {
                showMessageBox("Maximum number of events, store event time and purge event interval have been saved.");
            }
            else
            {
                showMessageBox("Warning: Some stored event values had errors and were not saved.");
            }
        }

        private void showMessageBox(string msg)
        {
            MessageBox.Show(msg);
        }

        /// <summary>
        /// Reports which of the two items were saved; when neither was saved, no message box is
        /// shown at all.
        /// </summary>
        private void showAddrMessageBox(string addrType, bool addrSaved, bool portSaved)
        {
            if (addrSaved && portSaved) 
            {
                MessageBox.Show(string.Format("{0} IP address and port number saved.", addrType));
            } 
            else if (addrSaved)
            {
                MessageBox.Show(string.Format("{0} IP address saved.", addrType));
            }
            else if (portSaved)
            {
                MessageBox.Show(string.Format("{0} port number saved.", addrType));
            }
        }
    }
}
