/*
 * Drives the server end to end, as a mobile client over HTTP and through the bridge and push proxy
 * processes whose input and printed output the tests use. Each test runs inside HostedDomain.Run,
 * so its lambda captures nothing and builds all its state inside, starting with
 * ServerUnderTest.Start. TestClient.Request sends one request and returns the reply. ReadUntil,
 * after an optional request, reads until every given text has arrived; with a null path it only
 * reads messages the server pushes. Server-side state is checked through M9ClientCommunications'
 * static lookups and the push proxies' printed lines.
 */
using System;
using System.Linq;
using System.Threading;
using Melvanor.Server;
using Newtonsoft.Json;
using Web911.Core.Models;
using Xunit;

namespace Melvanor.Tests
{
    /// <summary>
    /// A mobile client's requests and the bridge's callbacks, end to end through the server's
    /// classes and the bridge and push proxy stand-ins.
    /// </summary>
    [Collection("static settings")]
    public class FlowTests
    {
        [Fact]
        public void AlarmsAcksHealthReportsAndStoredEventsReachTheClient()
        {
            // Runs in the ASP.NET domain, where the server's system.web settings are read.
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    // A registration is answered with 201 Created.
                    Assert.StartsWith("HTTP/1.1 201", client.Request("/registerwithserver?address=flow1&deviceToken=tokenF1&deviceType=Android"));

                    // Asking for alarms of type 0 brings A100, A101 and A102, sent by the server
                    // as POST /sendalarmmessage requests.
                    string alarms = client.ReadUntil("/requestalarm?address=flow1&type=0", "\"A100\"", "\"A101\"", "\"A102\"");
                    Assert.Contains("POST /sendalarmmessage HTTP/1.1", alarms);
                    // The alarms arrive in one text, and the line holding A100 is taken as its own
                    // JSON object.
                    string line = alarms.Split(new[] { "\r\n" }, StringSplitOptions.None).First(l => l.Contains("\"A100\""));
                    MelvanorAlarmModel alarm = JsonConvert.DeserializeObject<MelvanorAlarmModel>(line);
                    Assert.Equal("Tank 1 level high", alarm.Body);
                    Assert.True(alarm.Active);
                    // The proxy printed a push for flow1's Android token, so the alarms were also
                    // pushed.
                    ServerUnderTest.AssertPrinted(": PUSH code=flow1 platform=Android token=tokenF1");

                    // Acknowledging A102 brings it back with Acked true and Active false.
                    string acked = client.ReadUntil("/ackalarm?address=flow1&id=A102&ackCode=ok", "\"Acked\":true,\"Active\":false");
                    Assert.Contains("\"A102\"", acked);
                    // With only the bridge replying, the combined health type is 1 and its line
                    // reads "Plant1: Bridge running".
                    Assert.Contains("\"type\":1", client.ReadUntil("/healthrequest?address=flow1", "/sendhealthresponse", "Plant1: Bridge running"));

                    // Report 2 has three items. "Shift B" is item 1 of 3, so item numbers start at
                    // 0, and asking for item 2 alone returns "Shift C".
                    string report = client.ReadUntil("/reportrequest?address=flow1&reportNumber=2", "Shift A", "Shift B", "Shift C");
                    MelvanorReport item = JsonConvert.DeserializeObject<MelvanorReport>(report.Split(new[] { "\r\n" }, StringSplitOptions.None).First(l => l.Contains("Shift B")));
                    Assert.Equal(2, item.reportNumber);
                    Assert.Equal(1, item.itemNumber);
                    Assert.Equal(3, item.itemCount);
                    Assert.Contains("Shift C", client.ReadUntil("/reportitemrequest?address=flow1&reportNumber=2&itemNumber=2", "Shift C"));

                    // Messages sent to the client are also kept in the server's event queue, the
                    // acknowledged alarm among them.
                    Assert.Contains(M9ClientCommunications.GetEventData()["flow1"], e => e.command == "/sendalarmmessage" && e.payload.Contains("\"Acked\":true,\"Active\":false"));
                    // A push info request resends the queued events and ends with 202 Accepted,
                    // after which flow1 has no queue left.
                    client.ReadUntil("/requestpushinfo?address=flow1", "\"A100\"", "\"A101\"", "\"A102\"", "202 Accepted");
                    Assert.False(M9ClientCommunications.GetEventData().ContainsKey("flow1"));

                    // Unregistering is answered with 303 and removes flow1's device record.
                    Assert.StartsWith("HTTP/1.1 303", client.Request("/unregisterwithserver?address=flow1"));
                    Assert.Null(M9ClientCommunications.GetDeviceInfo("flow1"));
                }
            });
        }

        [Fact]
        public void RepliesAndAlarmsOfRequestsSentAtOnceAllArrive()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                // All three connections are open before any request, and the finally block closes
                // them even when one client fails.
                var clients = Enumerable.Range(0, 3).Select(i => new TestClient(ServerUnderTest.Port)).ToArray();
                try
                {
                    System.Threading.Tasks.Parallel.For(0, clients.Length, i =>
                    {
                        TestClient client = clients[i];
                        // A 20-second read timeout turns a missing reply into a failure rather
                        // than a hang.
                        client.Stream.ReadTimeout = 20000;
                        client.Request("/registerwithserver?address=burst" + i + "&deviceToken=tokenB&deviceType=MobileView");
                        // The same request is written six times, 50 ms apart, on one connection
                        // before any reply is read, so the server gets requests that overlap.
                        byte[] request = System.Text.Encoding.ASCII.GetBytes("GET /requestalarm?address=burst" + i + "&type=1 HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                        var received = new System.Text.StringBuilder();
                        for (int n = 0; n < 6; n++)
                        {
                            client.Stream.Write(request, 0, request.Length);
                            Thread.Sleep(50);
                        }
                        // Each request gets its reply and the bridge's active alarms, A101 among them.
                        while (Count(received, "202 Accepted") < 6 || Count(received, "\"A101\"") < 6)
                        {
                            received.Append(client.Read());
                        }
                    });
                }
                finally
                {
                    Array.ForEach(clients, c => c.Dispose());
                }
            });
        }

        [Fact]
        public void AReplyWaitsForTheServerMessageBeingWritten()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    client.Request("/registerwithserver?address=flow8&deviceToken=tokenF8&deviceType=MobileView");
                    // Larger than the loopback socket buffers: the write lasts until the client reads.
                    string system = "\"" + new string('x', 16 << 20) + "\"";
                    // The message is sent on another task because the call returns only once the
                    // whole text has been written.
                    var message = System.Threading.Tasks.Task.Run(() => ValleVex.Singleton<M9ClientCommunications>.Instance.SendResponseToMobileClient("flow8", "/sendrefreshrequest", system, null, false));
                    // The pauses let the large write start before the ping and let the ping reach
                    // the server while the write is still under way.
                    Thread.Sleep(1000);
                    byte[] ping = System.Text.Encoding.ASCII.GetBytes("GET /pingrequest HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                    client.Stream.Write(ping, 0, ping.Length);
                    Thread.Sleep(1000);

                    long length = 0;
                    // The for loop adds each read's length before checking for the 204 reply, so
                    // the count includes the last read. It exceeds 16 MiB only if the whole
                    // message arrived before the ping's reply.
                    for (string part = ""; !part.Contains("204 No Content"); length += part.Length)
                    {
                        part = client.Read();
                    }
                    // Result waits for the send task and shows that it succeeded.
                    Assert.True(message.Result);
                    Assert.True(length > 16 << 20);
                }
            });
        }

        /// <summary>
        /// Counts the times part occurs. Splitting on it gives one piece more than that count, for
        /// example "a,b,a" split on "a" gives three pieces, so the answer is 2.
        /// </summary>
        private static int Count(System.Text.StringBuilder text, string part)
        {
            return text.ToString().Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void AppleDeviceRegistersItsNotificationSound()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    client.Request("/registerwithserver?address=flow2&deviceToken=tokenF2&deviceType=Apple");
                    client.Request("/registerwithserver?address=flow3&deviceToken=tokenF3&deviceType=Android");
                    // flow3 registered as Android, so its request for an Apple sound gets 400, and
                    // its sound stays "default".
                    Assert.StartsWith("HTTP/1.1 202", client.Request("/registernotificationsound?address=flow2&deviceType=Apple&notificationSound=siren.caf"));
                    Assert.StartsWith("HTTP/1.1 400", client.Request("/registernotificationsound?address=flow3&deviceType=Apple&notificationSound=siren.caf"));
                    Assert.Equal("siren.caf", M9ClientCommunications.GetDeviceInfo("flow2").notificationSound);
                    Assert.Equal("default", M9ClientCommunications.GetDeviceInfo("flow3").notificationSound);
                }
            });
        }

        [Fact]
        public void NewAlarmsAndRefreshRequestsReachSubscribedClients()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    client.Request("/registerwithserver?address=flow4&deviceToken=tokenF4&deviceType=MobileView");
                    // A request for type 1 alarms comes before the bridge's new alarm and refresh.
                    client.ReadUntil("/requestalarm?address=flow4&type=1", "\"A100\"", "\"A101\"");

                    // The bridge process takes "add <id> <text>" on its input. The new alarm
                    // reaches the client with no further request.
                    ServerUnderTest.Bridge.StandardInput.WriteLine("add A400 Boiler pressure high");
                    Assert.Contains("\"Body\":\"Boiler pressure high\"", client.ReadUntil(null, "\"A400\""));
                    // "refresh" makes the server send POST /sendrefreshrequest naming Plant1. No
                    // events are left queued for flow4 afterwards.
                    ServerUnderTest.Bridge.StandardInput.WriteLine("refresh");
                    Assert.Contains("\"Plant1\"", client.ReadUntil(null, "POST /sendrefreshrequest"));
                    Assert.False(M9ClientCommunications.GetEventData().ContainsKey("flow4"));
                }
            });
        }

        [Fact]
        public void PushFailsOverToTheSecondProxyAndIsResentFromTheQueue()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    client.Request("/registerwithserver?address=flow5&deviceToken=tokenF5&deviceType=Apple");
                    client.ReadUntil("/requestalarm?address=flow5&type=5", "\"A101\"");
                    // The first proxy, on port 59320, pushed with badge 1 and the text of the A101
                    // alarm.
                    ServerUnderTest.AssertPrinted("59320: PUSH code=flow5 platform=Apple token=tokenF5 badge=1 sound=default message=Pump 3 overload");

                    // "down" stops the first proxy answering, which it confirms by printing.
                    ServerUnderTest.Proxies[0].StandardInput.WriteLine("down");
                    ServerUnderTest.AssertPrinted("59320: Not answering");
                    ServerUnderTest.Bridge.StandardInput.WriteLine("add A500 Valve stuck");
                    client.ReadUntil(null, "\"A500\"");
                    // The server retries from its queue after FailoverRetryPeriod (30 s in its settings).
                    ServerUnderTest.AssertPrinted("59321: PUSH code=flow5 platform=Apple token=tokenF5 badge=2 sound=default message=Valve stuck", 45);
                    // Returns the first proxy to answering.
                    ServerUnderTest.Proxies[0].StandardInput.WriteLine("up");
                }
            });
        }

        [Fact]
        public void HealthRepliesOfAllSystemsAreCombinedWorstFirst()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    client.Request("/registerwithserver?address=flow7&deviceToken=tokenF7&deviceType=MobileView");
                    var diagnostics = new Melvanor.Common.M9StatusAndDiagnostics();
                    // The health request is made directly through HealthManager rather than over
                    // HTTP, and its log goes to a new diagnostics object.
                    HealthManager.Singleton.RequestHealth("flow7", diagnostics.M9LogInformation);
                    // A second system's reply, besides the bridge stand-in's own (OK).
                    HealthManager.Singleton.HandleHealthRequestResponse("flow7", "Plant2", healthResponseType.Standby, "Plant 2 on standby");

                    // The combined reply carries type 2 and lists both systems' lines.
                    string health = client.ReadUntil(null, "/sendhealthresponse");
                    Assert.Contains("\"type\":2", health);
                    Assert.Contains("Plant2: Plant 2 on standby", health);
                    Assert.Contains("Plant1: Bridge running", health);
                }
            });
        }

        [Fact]
        public void UnansweredOrRefusedReportRequestsTimeOutIntoErrors()
        {
            HostedDomain.Run(() =>
            {
                ServerUnderTest.Start();
                using (var client = new TestClient(ServerUnderTest.Port))
                {
                    client.Request("/registerwithserver?address=flow6&deviceToken=tokenF6&deviceType=MobileView");
                    // Report 9 does not exist. Report 1 exists but has no item 7.
                    client.Request("/reportrequest?address=flow6&reportNumber=9");
                    client.Request("/reportitemrequest?address=flow6&reportNumber=1&itemNumber=7");
                    // Report 1's items answer the whole report, not the missing item 7.
                    client.Request("/reportrequest?address=flow6&reportNumber=1");
                    // The two errors arrive as POST /senderrormessage requests.
                    string errors = client.ReadUntil(null, "Bad 411 Report Number Requested:9", "Bad 411 Report Item Requested:7");
                    Assert.Contains("POST /senderrormessage HTTP/1.1", errors);
                }
            });
        }
    }
}
