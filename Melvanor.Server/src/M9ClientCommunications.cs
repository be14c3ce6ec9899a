/*
 * Keeps per-device state in SQLite and delivers the server's messages to clients.
 * InitClientEventManagement must run first, because it sets the static database, loggers and push
 * proxy link that every other method uses, and it starts the purge timer that RemoveTimers stops.
 * SendResponseToMobileClient writes to a connected client's stream. For registered non-web devices
 * it also stores the event, trims the queue and pushes a notification whose badge is the stored
 * count. HandleRequestPushInfo later replays and clears what was stored.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Text;
using System.Threading;
using Melvanor.Common;
using Melvanor.Common.SQLite;

namespace Melvanor.Server
{
    /// <summary>
    /// Registered devices, their stored events and the messages the server sends them. Events are
    /// stored, and pushed through the push proxy, for devices that get push notifications; a
    /// timer purges events older than EventTimeToLive and keeps at most EventMaxQueue per device.
    /// </summary>
    public class M9ClientCommunications : ValleVex.Singleton<M9ClientCommunications>
    {
        private static M911StatusAndDiagnostics M911LogInformation;
        private static M911StatusAndDiagnostics M911LogError;
        private static M9SQLiteInterface m_m9SQLiteInterface;
        private static PPSCommunications m_ppsCommunications;
        private static Timer m_purgeTimer;

        private M9ClientCommunications()
        {
        }

        public static void InitClientEventManagement(M9SQLiteInterface m9SQLiteInterface, M9StatusAndDiagnostics m9StatusAndDiagnostics)
        {
            m_m9SQLiteInterface = m9SQLiteInterface;
            M911LogInformation = new M911StatusAndDiagnostics(m9StatusAndDiagnostics.M9LogInformation);
            M911LogError = new M911StatusAndDiagnostics(m9StatusAndDiagnostics.M9LogError);
            // The configuration request goes out only when push proxy servers are configured; Push
            // checks the same count before each notification.
            m_ppsCommunications = new PPSCommunications(m9SQLiteInterface, m9StatusAndDiagnostics, null);
            if (M9ServerConfiguration.PushProxyServers.Count > 0)
            {
                m_ppsCommunications.SendConfigurationRequestToPPS();
            }

            TimeSpan interval = TimeSpan.FromMinutes(M9ServerConfiguration.EventPurgeInterval);
            // The first purge runs one interval after start and then every interval, on a
            // thread-pool thread. With EventPurgeInterval 5, purges run at 5, 10 and 15 minutes,
            // and so on.
            m_purgeTimer = new Timer(state => PurgeEvents(), null, interval, interval);
        }

        public static void RemoveTimers()
        {
            if (m_purgeTimer != null)
            {
                // A second call finds the field null and does nothing.
                m_purgeTimer.Dispose();
                m_purgeTimer = null;
            }
        }

        /// <summary>
        /// Removes events older than EventTimeToLive, then trims each device to EventMaxQueue.
        /// </summary>
        public static void PurgeEvents()
        {
            m_m9SQLiteInterface.RemoveOldEventData(M9ServerConfiguration.EventTimeToLive);
            // The summary is read after the age purge, so its counts exclude the events just
            // removed. With EventMaxQueue 50, a device holding 60 is trimmed to 50, and one
            // holding 50 is left alone.
            foreach (KeyValuePair<string, int> device in m_m9SQLiteInterface.GetEventDataSummary())
            {
                if (device.Value > M9ServerConfiguration.EventMaxQueue)
                {
                    m_m9SQLiteInterface.RemoveExcessEventData(device.Key, M9ServerConfiguration.EventMaxQueue);
                }
            }
        }

        public static Dictionary<string, deviceInfo> GetDeviceInfo()
        {
            return m_m9SQLiteInterface.GetDeviceInfo();
        }

        public static deviceInfo GetDeviceInfo(string address)
        {
            return m_m9SQLiteInterface.GetDeviceInfo(address);
        }

        public static bool AddDeviceInfo(string address, string deviceToken, string deviceType)
        {
            // Insert or replace: registering an address again overwrites its earlier token and
            // type.
            return m_m9SQLiteInterface.InsertOrReplaceDeviceInfo(address, new deviceInfo(deviceType, deviceToken));
        }

        public static bool AddDeviceNotificationSound(string address, string notificationSound)
        {
            deviceInfo device = m_m9SQLiteInterface.GetDeviceInfo(address);
            // Only a registered device can get a sound; an unknown address returns false without
            // writing.
            if (device == null)
            {
                return false;
            }
            device.notificationSound = notificationSound;
            return m_m9SQLiteInterface.UpdateDeviceInfo(address, device);
        }

        public static Dictionary<string, List<EventData>> GetEventData()
        {
            return m_m9SQLiteInterface.GetAllEventData();
        }

        public static bool ClearEventData()
        {
            return m_m9SQLiteInterface.ClearEventData();
        }

        public static bool ClearEventData(string address)
        {
            return m_m9SQLiteInterface.RemoveEventData(address);
        }

        /// <summary>
        /// Pushes to every push device that holds stored events, with its newest event and the
        /// count as badge, so each app comes back to fetch them (and an Apple app registers its
        /// notification sound).
        /// </summary>
        public static void SyncPushNotificationsWithMobileClients()
        {
            foreach (KeyValuePair<string, int> device in m_m9SQLiteInterface.GetEventDataSummary())
            {
                deviceInfo info = m_m9SQLiteInterface.GetDeviceInfo(device.Key);
                EventData last = m_m9SQLiteInterface.GetLastEventData(device.Key);
                // Web clients are skipped, as are addresses with events but no device record and
                // devices with no last event. The payload is read as alarmMessage JSON, the form
                // in which SasamatServer3.SendEventMessage has it stored.
                if (info != null && last != null && info.deviceType != MobileClientService.PLATFORM_WEB911)
                {
                    Push(device.Key, device.Value, ValleVex.Json.DeserializeJson<alarmMessage>(last.payload).Body, info);
                }
            }
        }

        private static void Push(string address, int badge, string message, deviceInfo device)
        {
            // Without configured push proxy servers no notification is sent and nothing is logged.
            if (M9ServerConfiguration.PushProxyServers.Count > 0)
            {
                m_ppsCommunications.SendPushNotifcationToPPS(address, badge, message, device.notificationSound, device.deviceType, device.deviceToken);
            }
        }

        /// <summary>
        /// Writes "POST command" with the JSON on the client's stream when it is connected. With
        /// storeEvent, a registered push device also gets the event stored and a push
        /// notification carrying pushMessage.
        /// </summary>
        public bool SendResponseToMobileClient(string address, string command, string json, string pushMessage, bool storeEvent)
        {
            bool sent = false;
            SslStream stream = MobileDeviceAddressManagement.GetDeviceSendSslStream(address);
            if (stream != null)
            {
                // For command /sendreportresponse this gives the request line POST
                // /sendreportresponse HTTP/1.1, then the JSON content type header, then the JSON
                // and a closing CRLF CRLF.
                byte[] message = Encoding.UTF8.GetBytes(string.Format("POST {0} HTTP/1.1\r\nContent-Type: application/json\r\n{1}\r\n\r\n", command, json));
                try
                {
                    // Callbacks for the same client can run at once; locking the stream keeps
                    // their writes from interleaving.
                    lock (stream)
                    {
                        stream.Write(message, 0, message.Length);
                        stream.Flush();
                    }
                    sent = true;
                }
                catch (Exception ex)
                {
                    M911LogError(M911OutputTarget.ConsoleAndLogFile, M911EventCategory.WebCommunications, "Unable to send {0} to client {1}: {2}", command, address, ex.Message);
                    // A failed write drops the device's connection data, so later sends find no
                    // stream until the device connects again.
                    MobileDeviceAddressManagement.RemoveDeviceData(stream);
                }
            }

            // With storeEvent false the device is not looked up, so nothing is stored or pushed.
            deviceInfo device = storeEvent ? m_m9SQLiteInterface.GetDeviceInfo(address) : null;
            if (device != null && device.deviceType != MobileClientService.PLATFORM_WEB911)
            {
                // The event is stored whether or not the write succeeded, and the method then
                // returns true. A connected push device therefore gets both the message and the
                // notification.
                m_m9SQLiteInterface.AddEventData(address, new EventData(command, json));
                if (m_m9SQLiteInterface.GetEventData(address).Count > M9ServerConfiguration.EventMaxQueue)
                {
                    // With EventMaxQueue 50 and 50 events stored, the new event makes 51, which is
                    // trimmed back to 50, and the badge shows 50.
                    m_m9SQLiteInterface.RemoveExcessEventData(address, M9ServerConfiguration.EventMaxQueue);
                }
                Push(address, m_m9SQLiteInterface.GetEventData(address).Count, pushMessage, device);
                return true;
            }
            if (!sent)
            {
                // Reached only when nothing was written and nothing was stored.
                M911LogInformation(M911OutputTarget.File, M911EventCategory.WebCommunications, "Client {0} is not connected; {1} not sent", address, command);
            }
            return sent;
        }
    }
}
