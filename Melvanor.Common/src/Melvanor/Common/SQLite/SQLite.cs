/*
 * Two plain data holders with public fields: one for a device's type, token and notification
 * sound, one for a command and its payload.
 */
using System.Data.SQLite;

namespace Melvanor.Common.SQLite
{
    public class deviceInfo
    {
        public string deviceType;
        public string deviceToken;
        public string notificationSound;

        /// <summary>
        /// If notifSound is omitted, the field is set to "default".
        /// </summary>
        public deviceInfo(string devType, string devToken, string notifSound = "default")
        {
            deviceType = devType;
            deviceToken = devToken;
            notificationSound = notifSound;
        }
    }

    public class EventData
    {
        public string command;
        public string payload;

        public EventData(string cmd, string pload)
        {
            command = cmd;
            payload = pload;
        }
    }
}
