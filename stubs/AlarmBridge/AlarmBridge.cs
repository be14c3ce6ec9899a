// Stand-in for the alarm bridge, the outside host that this machine lacks. It serves
// ISasamatBridge on 127.0.0.1 and calls the Melvanor Server back on ISasamatServer3 with the
// alarms, reports and health state of the data file it is given at start; it keeps no other
// answers and has no licence logic. Callbacks go out in order on one worker thread, after the
// request that asked for them has returned.
// Usage: mono AlarmBridge.exe [data file]   (default: bridge-data.json beside the program)
// Console: 'add <id> <text>' adds an active alarm and sends it to every address that has asked
// for alarms, 'refresh' sends a refresh request, 'quit' stops.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using Melvanor.Server;
using Melvanor.Server.SasamatBridge;
using TELTATRA.BusinessCore.MessageData;

namespace AlarmBridge
{
    [DataContract]
    public class Alarm
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "active")] public bool Active;
        [DataMember(Name = "acked")] public bool Acked;
        [DataMember(Name = "body")] public string Body;
    }

    [DataContract]
    public class Report
    {
        [DataMember(Name = "number")] public int Number;
        [DataMember(Name = "items")] public List<string> Items;
    }

    [DataContract]
    public class BridgeData
    {
        [DataMember(Name = "system")] public string System;
        [DataMember(Name = "health")] public string Health;
        [DataMember(Name = "healthStatus")] public string HealthStatus;
        [DataMember(Name = "alarms")] public List<Alarm> Alarms;
        [DataMember(Name = "reports")] public List<Report> Reports;
    }

    public class BridgeService : ISasamatBridge
    {
        public static BridgeData Data;
        /// <summary>
        /// Addresses that have asked for alarms; new and changed alarms go to each of them.
        /// </summary>
        public static readonly HashSet<string> Subscribers = new HashSet<string>();
        private static readonly BlockingCollection<Action<ISasamatServer3>> m_callbacks = new BlockingCollection<Action<ISasamatServer3>>();
        private static readonly object m_lock = new object();

        public static void StartCallbacks()
        {
            var factory = new ChannelFactory<ISasamatServer3>("SasamatServer3");
            new Thread(() =>
            {
                foreach (Action<ISasamatServer3> callback in m_callbacks.GetConsumingEnumerable())
                {
                    ISasamatServer3 server = factory.CreateChannel();
                    try
                    {
                        callback(server);
                        ((IClientChannel)server).Close();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Callback to the server failed: {0}", ex.Message);
                        ((IClientChannel)server).Abort();
                        // Under Mono the abort disposes the factory: the next callback needs a new one.
                        factory = new ChannelFactory<ISasamatServer3>("SasamatServer3");
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static void Callback(string description, Action<ISasamatServer3> callback)
        {
            Console.WriteLine("-> {0}", description);
            m_callbacks.Add(callback);
        }

        public static void SendAlarm(string address, Alarm alarm)
        {
            Callback(string.Format("SendEventMessage {0} {1}", address, alarm.Id),
                     s => s.SendEventMessage(address, alarm.Id, alarm.Active, alarm.Acked, alarm.Body, Data.System));
        }

        public static void AddAlarm(Alarm alarm)
        {
            lock (m_lock)
            {
                Data.Alarms.Add(alarm);
                foreach (string address in Subscribers)
                {
                    SendAlarm(address, alarm);
                }
            }
        }

        public static void SendRefreshRequest()
        {
            Callback("SendRefreshRequest", s => s.SendRefreshRequest(Data.System));
        }

        private static bool Matches(Alarm alarm, eventType type)
        {
            switch (type)
            {
                case eventType.ACTIVE: return alarm.Active;
                case eventType.UNACKED: return !alarm.Acked;
                case eventType.ACTIVE_UNACKED: return alarm.Active && !alarm.Acked;
                case eventType.INACTIVE_UNACKED: return !alarm.Active && !alarm.Acked;
                case eventType.ACTIVE_ACKED: return alarm.Active && alarm.Acked;
                default: return true;
            }
        }

        public void RequestEvent(string address, eventType type)
        {
            Console.WriteLine("<- RequestEvent {0} {1}", address, type);
            lock (m_lock)
            {
                Subscribers.Add(address);
                foreach (Alarm alarm in Data.Alarms.Where(a => Matches(a, type)))
                {
                    SendAlarm(address, alarm);
                }
            }
        }

        public void RequestAck(string address, string id, string ackCode)
        {
            Console.WriteLine("<- RequestAck {0} {1} {2}", address, id, ackCode);
            lock (m_lock)
            {
                Alarm alarm = Data.Alarms.FirstOrDefault(a => a.Id == id);
                if (alarm == null)
                {
                    Callback("SendErrorResponseWithId " + address, s => s.SendErrorResponseWithId(address, id, errorType.Error, "Unknown alarm " + id, Data.System));
                    return;
                }
                alarm.Acked = true;
                foreach (string subscriber in Subscribers.Union(new[] { address }))
                {
                    SendAlarm(subscriber, alarm);
                }
            }
        }

        public void RequestHealth(string address)
        {
            Console.WriteLine("<- RequestHealth {0}", address);
            var type = (healthResponseType)Enum.Parse(typeof(healthResponseType), Data.Health, true);
            Callback("SendHealthResponse " + address, s => s.SendHealthResponse(address, type, Data.HealthStatus, Data.System));
        }

        public void RequestReport(string address, int reportNumber)
        {
            Console.WriteLine("<- RequestReport {0} {1}", address, reportNumber);
            Report report = Data.Reports.FirstOrDefault(r => r.Number == reportNumber);
            if (report == null)
            {
                SendError(address, "Bad 411 Report Number Requested:" + reportNumber);
                return;
            }
            for (int item = 0; item < report.Items.Count; item++)
            {
                SendReportItem(address, report, item);
            }
        }

        public void RequestReportItem(string address, int reportNumber, int itemNumber)
        {
            Console.WriteLine("<- RequestReportItem {0} {1} {2}", address, reportNumber, itemNumber);
            Report report = Data.Reports.FirstOrDefault(r => r.Number == reportNumber);
            if (report == null)
            {
                SendError(address, "Bad 411 Report Number Requested:" + reportNumber);
            }
            else if (itemNumber < 0 || itemNumber >= report.Items.Count)
            {
                SendError(address, "Bad 411 Report Item Requested:" + itemNumber);
            }
            else
            {
                SendReportItem(address, report, itemNumber);
            }
        }

        public ModuleInfo GetModuleInfo()
        {
            return new ModuleInfo(M9BridgeCommunications.BRIDGE_TYPE, "Default", Data.System);
        }

        private static void SendReportItem(string address, Report report, int item)
        {
            Callback(string.Format("SendReportResponse {0} {1}/{2}", address, report.Number, item),
                     s => s.SendReportResponse(address, report.Number, item, report.Items.Count, report.Items[item], Data.System));
        }

        private static void SendError(string address, string description)
        {
            Callback("SendErrorResponse " + address + " " + description, s => s.SendErrorResponse(address, errorType.Error, description, Data.System));
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge-data.json");
            BridgeService.Data = ValleVex.Json.DeserializeJson<BridgeData>(File.ReadAllText(dataFile));
            BridgeService.StartCallbacks();

            var host = new ServiceHost(typeof(BridgeService));
            host.Open();
            Console.WriteLine("Alarm bridge '{0}' listening at {1} with {2} alarms and {3} reports",
                              BridgeService.Data.System, host.BaseAddresses[0], BridgeService.Data.Alarms.Count, BridgeService.Data.Reports.Count);

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                string[] words = line.Split(new[] { ' ' }, 3);
                if (words[0] == "add" && words.Length == 3)
                {
                    BridgeService.AddAlarm(new Alarm { Id = words[1], Active = true, Acked = false, Body = words[2] });
                }
                else if (words[0] == "refresh")
                {
                    BridgeService.SendRefreshRequest();
                }
            }
            host.Close();
            return 0;
        }
    }
}
