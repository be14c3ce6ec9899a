using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ValleVex;
using Web911.Core.Models;

namespace Web911.Core.Data
{
    /// <summary>
    /// One client's alarms, kept by id in order of arrival; a message for a known id replaces the
    /// stored alarm. Alarms not yet handed to the page are marked IsNewAlarm.
    /// </summary>
    public class AlarmRepository
    {
        public List<AlarmModel> Alarms { get; private set; }

        public AlarmRepository()
        {
            Alarms = new List<AlarmModel>();
        }

        /// <summary>
        /// Reads the server's alarm JSON (MelvanorAlarmModel) into a new AlarmModel.
        /// </summary>
        public AlarmModel ParseMelvanorAlarm(string message)
        {
            MelvanorAlarmModel melvanorAlarm = JsonConvert.DeserializeObject<MelvanorAlarmModel>(message);
            var alarm = new AlarmModel
            {
                Id = melvanorAlarm.Id,
                Active = melvanorAlarm.Active,
                Acked = melvanorAlarm.Acked,
                Description = melvanorAlarm.Body,
                errcode = melvanorAlarm.errcode
            };
            lock (Alarms)
            {
                int index = Alarms.FindIndex(a => a.Id == alarm.Id);
                if (index == -1)
                {
                    Alarms.Add(alarm);
                }
                else
                {
                    Alarms[index] = alarm;
                }
            }
            return alarm;
        }

        public List<AlarmModel> GetAllAlarms()
        {
            lock (Alarms)
            {
                return new List<AlarmModel>(Alarms);
            }
        }

        /// <summary>
        /// The alarms that arrived since the last call, which are no longer marked new after it.
        /// </summary>
        public List<AlarmModel> GetNewAlarms()
        {
            lock (Alarms)
            {
                List<AlarmModel> newAlarms = Alarms.FindAll(a => a.IsNewAlarm);
                newAlarms.ForEach(a => a.IsNewAlarm = false);
                return newAlarms;
            }
        }

        public AlarmModel Find(string id)
        {
            lock (Alarms)
            {
                return Alarms.FirstOrDefault(a => a.Id == id);
            }
        }

        /// <summary>
        /// Sends the acknowledgement through the client's channel; false for an unknown alarm.
        /// </summary>
        public bool AcknowledgeAlarm(string id, string ackCode, string clientID)
        {
            if (Find(id) == null)
            {
                return false;
            }
            Singleton<Repository>.Instance.ClientConnections[clientID].melvanorClient.AcknowledgeAlarm(id, ackCode, clientID);
            return true;
        }

        public void RequestAllAlarms(string clientID)
        {
            Singleton<Repository>.Instance.ClientConnections[clientID].melvanorClient.RequestAllAlarms(clientID);
        }
    }
}
