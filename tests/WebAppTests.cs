/*
 * Runs the web app as a real site and tests it over HTTP. SiteUnderTest copies the site's source,
 * points its Web.config at the test server and its database, adds report names and ten users,
 * starts the start script, and waits for the login page. SiteClient acts as a browser: it keeps
 * one cookie jar, follows redirects, records where each request ended, fails on any error status
 * and long-polls the event URLs. Start must run before any SiteClient request, and LogIn must come
 * before SessionID or Poll. SiteFixture stops the site once, after all of WebAppTests' tests.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Web911.Core.Models;
using Web911.WebApp.Controllers;
using Xunit;

namespace Melvanor.Tests
{
    /// <summary>
    /// The web app as built (Web911.WebApp/src), started with its start script on a test port
    /// from a copy whose Web.config points at the test server and its database, with report names
    /// and users made by add-user.sh (webuserN with the Melvanor code webappN, one for each test
    /// that logs in, so that no login takes another's channel). Started on first use in the hosted
    /// domain, beside ServerUnderTest, and stopped after the tests.
    /// </summary>
    public static class SiteUnderTest
    {
        /// <summary>
        /// Fixed port for the site; SiteClient's base address is built from it.
        /// </summary>
        public const int PORT = 59330;
        /// <summary>
        /// Non-null while the start script runs. Start returns early while it is set, and Stop
        /// clears it.
        /// </summary>
        private static Process m_script;

        public static void Start()
        {
            // The test server is started on every call, before the early return, because the
            // site's copy, database and port all come from it.
            ServerUnderTest.Start();
            if (m_script != null)
            {
                return;
            }
            // The project folder is reached by going four levels up from the test output folder.
            string project = Path.GetFullPath(Path.Combine(TestFolders.Output, "../../../../Web911.WebApp"));
            string source = Path.Combine(project, "src");
            string site = Path.Combine(ServerUnderTest.Folder, "site");
            string db = Path.Combine(ServerUnderTest.Folder, "M9.s3db");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The source path's length is cut off to keep the relative part. For example,
                // source /p/src and file /p/src/Views/a.cshtml give site + "/Views/a.cshtml".
                string copy = site + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                // File.Copy without overwrite throws if the file already exists, so the site
                // folder must not yet hold these files.
                File.Copy(file, copy);
            }
            string config = Path.Combine(site, "Web.config");
            // Each Replace changes only an exact match of the original text. The site gets the
            // server's port and the test database, a subscription timeout cut from 60 to 5, and a
            // login timeout raised from 10 to 60.
            File.WriteAllText(config, File.ReadAllText(config)
                .Replace("\"59111\"", "\"" + ServerUnderTest.Port + "\"")
                .Replace("\"MaxAlarmSubscriptionTimeout\" value=\"60\"", "\"MaxAlarmSubscriptionTimeout\" value=\"5\"")
                .Replace("\"LoginTimeout\" value=\"10\"", "\"LoginTimeout\" value=\"60\"")
                .Replace("|DataDirectory|/../../../Melvanor.Server/bin/Debug/net48/M9.s3db", db));
            using (var conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                // INSERT OR REPLACE replaces a row that clashes on a unique key instead of failing
                // the insert. Report numbers 1 and 2 are the ones ChosenReportShowsItsItems and
                // the return-address test expect.
                new SQLiteCommand("INSERT OR REPLACE INTO ReportConfig (ReportName, ReportNumber) VALUES ('Tank levels', 1), ('Shift summary', 2)", conn).ExecuteNonQuery();
            }
            // Users 1 to 10 are made one at a time: webuserN with password secret1 and code
            // webappN. Each call waits for the script to exit.
            for (int user = 1; user <= 10; user++)
            {
                Process.Start("bash", string.Format("\"{0}/add-user.sh\" webuser{1} secret1 webapp{1} \"{2}\"", project, user, db)).WaitForExit();
            }

            // UseShellExecute must be false for EnvironmentVariables and output redirection to
            // take effect.
            var info = new ProcessStartInfo("bash", string.Format("\"{0}/start-site.sh\" {1} \"{2}\"", project, PORT, site))
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            info.EnvironmentVariables["WEB911_RUN"] = Path.Combine(ServerUnderTest.Folder, "site-run");
            m_script = Process.Start(info);
            // Asks up to 60 times, a second apart. Start returns either way, so a site that never
            // answers shows up as a failure on the test's first request.
            for (int i = 0; i < 60 && !Answers(); i++)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Stops the start script, which then stops nginx and the fastcgi server.
        /// </summary>
        public static void Stop()
        {
            if (m_script != null)
            {
                // SIGTERM, unlike a forced kill, lets the script run its own shutdown of the
                // servers it started.
                Mono.Unix.Native.Syscall.kill(m_script.Id, Mono.Unix.Native.Signum.SIGTERM);
                // Waits at most 20 seconds. m_script is cleared after that even if the script
                // hasn't exited.
                m_script.WaitForExit(20000);
                m_script = null;
            }
        }

        private static bool Answers()
        {
            try
            {
                // Read's failed assertion for an error status is an exception too, so an error
                // page counts as not answering, the same as a refused connection.
                return new SiteClient().Get("").Contains("Log in");
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// Runs Stop through HostedDomain.Run, like the tests that call Start, so it reaches the
        /// same m_script.
        /// </summary>
        public void Dispose()
        {
            HostedDomain.Run(() => SiteUnderTest.Stop());
        }
    }

    /// <summary>
    /// A browser's view of the site: one cookie jar, redirects followed.
    /// </summary>
    public class SiteClient
    {
        /// <summary>
        /// Public so a test can copy cookies from one client into another.
        /// </summary>
        public readonly CookieContainer Cookies = new CookieContainer();
        private readonly HttpClient m_http;
        private string m_clientID;

        public SiteClient()
        {
            // The handler shares the cookie jar. HttpClientHandler follows redirects by default,
            // so each response is the one at the final URL.
            m_http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies })
            {
                // The 120-second timeout is longer than any single long-poll is expected to run.
                BaseAddress = new Uri("http://127.0.0.1:" + SiteUnderTest.PORT + "/"), Timeout = TimeSpan.FromSeconds(120)
            };
        }

        /// <summary>
        /// Where the last request ended, after its redirects.
        /// </summary>
        public string Url { get; private set; }

        public string Get(string path)
        {
            return Read(m_http.GetAsync(path).Result);
        }

        /// <summary>
        /// Takes names and values in alternating order. A repeated name keeps its last value, and
        /// an odd count throws on the last name.
        /// </summary>
        public string Post(string path, params string[] namesAndValues)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                form[namesAndValues[i]] = namesAndValues[i + 1];
            }
            return Read(m_http.PostAsync(path, new FormUrlEncodedContent(form)).Result);
        }

        private string Read(HttpResponseMessage response)
        {
            // After redirects, RequestMessage is the last request sent, so Url holds the final
            // path and query.
            Url = response.RequestMessage.RequestUri.PathAndQuery;
            string text = response.Content.ReadAsStringAsync().Result;
            // A failing status fails the test, with the URL, status and page text in the message.
            Assert.True(response.IsSuccessStatusCode, Url + ": " + response.StatusCode + "\n" + text);
            return text;
        }

        /// <summary>
        /// Logs in with the form and returns the page it lands on.
        /// </summary>
        public string LogIn(string user, string clientID, string password = "secret1")
        {
            // Loads the login page first, so the session cookie exists before the form is posted.
            Get("");
            // The client ID is never posted. It is kept only for Poll's URLs, so it must match the
            // user's code.
            m_clientID = clientID;
            return Post("Account", "UserName", user, "Password", password);
        }

        public string SessionID
        {
            // The cookie is looked up by name; if it is missing, the indexer returns null and
            // reading Value throws.
            get { return Cookies.GetCookies(m_http.BaseAddress)["ASP.NET_SessionId"].Value; }
        }

        /// <summary>
        /// Long-polls AsyncEvent/Event as the pages do until the answers hold the text (each
        /// answer is a JSON string of {respType, respData}); the first poll may ask for a report.
        /// </summary>
        public string Poll(string eventType, string text, int reportNumber = 0)
        {
            string answers = "";
            // Makes at most 24 polls and stops as soon as the collected answers contain the text.
            // Each poll can last up to the subscription timeout set in Web.config.
            for (int i = 0; i < 24 && !answers.Contains(text); i++)
            {
                // Only the first URL carries the report number. For example, report_event with
                // number 2 gives AsyncEvent/Event/report_event/webapp6/<session>/2 first, and then
                // the same URL without /2.
                string url = string.Format("AsyncEvent/Event/{0}/{1}/{2}{3}", eventType, m_clientID, SessionID, i == 0 && reportNumber > 0 ? "/" + reportNumber : "");
                // The response body is a JSON-encoded string, so it is decoded once to get the
                // {respType, respData} text.
                answers += JsonConvert.DeserializeObject<string>(Get(url)) + "\n";
            }
            Assert.Contains(text, answers);
            return answers;
        }
    }

    [Collection("static settings")]
    public class WebAppTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// User N logs in as webuserN with code webappN. The test must land on the alarm summary
        /// for that code, with the alarm table on the page.
        /// </summary>
        private static SiteClient LoggedIn(int user)
        {
            SiteUnderTest.Start();
            var client = new SiteClient();
            Assert.Contains("id=\"alarmTable\"", client.LogIn("webuser" + user, "webapp" + user));
            Assert.Equal("/Alarm/Summary?clientID=webapp" + user, client.Url);
            return client;
        }

        [Fact]
        public void LoginShowsItsMessagesForEmptyFieldsAndAWrongPassword()
        {
            HostedDomain.Run(() =>
            {
                SiteUnderTest.Start();
                var client = new SiteClient();
                // Empty fields must give the form's required-field messages.
                string empty = client.LogIn("", "", "");
                Assert.Contains("The User name field is required.", empty);
                Assert.Contains("The Password field is required.", empty);
                Assert.Contains("The user name or password provided is incorrect.", client.LogIn("webuser1", "", "wrong1"));
            });
        }

        [Fact]
        public void UserLogsInRegistersAndLandsOnTheAlarmSummary()
        {
            HostedDomain.Run(() =>
            {
                LoggedIn(1);
                // Logging in must register the user's code with the server as a web device.
                Assert.Equal(Melvanor.Server.MobileClientService.PLATFORM_WEB911, Melvanor.Server.M9ClientCommunications.GetDeviceInfo("webapp1").deviceType);
            });
        }

        [Fact]
        public void LoginWithALocalReturnAddressRegistersAndGoesThere()
        {
            HostedDomain.Run(() =>
            {
                SiteUnderTest.Start();
                var client = new SiteClient();
                client.Get("");
                // The return address is the encoded form of /Report. After the redirect, the page
                // lists the report names added in Start.
                Assert.Contains(">Tank levels</option>", client.Post("Account/Login?returnUrl=%2FReport", "UserName", "webuser10", "Password", "secret1"));
                Assert.Equal("/Report", client.Url);
            });
        }

        [Fact]
        public void LoginShowsTheRegistrationResultWhenTheServerIsDown()
        {
            HostedDomain.Run(() =>
            {
                SiteUnderTest.Start();
                // With the service stopped, the login page must report the failed registration and
                // the refused connection; finally starts the service again.
                ServerUnderTest.Listener.StopMobileClientService();
                try
                {
                    string page = new SiteClient().LogIn("webuser2", "webapp2");
                    Assert.Contains("Could not register with the Mobile-911 server.", page);
                    Assert.Contains("Connection refused", page);
                }
                finally
                {
                    Assert.True(ServerUnderTest.Listener.StartMobileClientService());
                }
            });
        }

        [Fact]
        public void SummaryGetsTheBridgesAlarmsAndThenANewOne()
        {
            HostedDomain.Run(() =>
            {
                SiteClient client = LoggedIn(3);
                // The first poll waits for the bridge's alarms. The second waits for the alarm
                // added while the user is logged in.
                Assert.Contains("\"Tank 1 level high\"", client.Poll("alarm_event", "\"A102\""));
                ServerUnderTest.Bridge.StandardInput.WriteLine("add A950 Web summary alarm");
                Assert.Contains("\"respType\":\"alarm\"", client.Poll("alarm_event", "Web summary alarm"));
            });
        }

        [Fact]
        public void DetailsAndAcknowledgeOpenAndTheAcknowledgementComesBack()
        {
            HostedDomain.Run(() =>
            {
                SiteClient client = LoggedIn(4);
                ServerUnderTest.Bridge.StandardInput.WriteLine("add A951 Web ack alarm");
                // Waits until A951 has reached this client, so the details and acknowledge pages
                // can find it.
                client.Poll("alarm_event", "\"A951\"");
                Assert.Contains("Web ack alarm", client.Get("Alarm/Details/A951"));
                Assert.Contains("id=\"AckCode\"", client.Get("Alarm/Acknowledge/A951"));

                // The acknowledgement code c9 is passed in the path after the alarm ID.
                client.Get("Alarm/Ack/A951/c9");
                ServerUnderTest.AssertPrinted("<- RequestAck webapp4 A951 c9");
                // The match depends on Id, Active and Acked being serialized next to each other in
                // that order.
                client.Poll("alarm_event", "\"Id\":\"A951\",\"Active\":true,\"Acked\":true");
            });
        }

        [Fact]
        public void RequestAllAlarmsSendsThemAgain()
        {
            HostedDomain.Run(() =>
            {
                SiteClient client = LoggedIn(5);
                client.Poll("alarm_event", "\"A102\"");
                // The request redirects to /Alarm/Summary without a clientID query, and the page
                // shows the bridge's alarms.
                Assert.Contains("Door 7 open", client.Get("Alarm/RequestAllAlarms"));
                Assert.Equal("/Alarm/Summary", client.Url);
                // A102 has already been polled once, so finding it again means the alarms really
                // were sent again.
                client.Poll("alarm_event", "\"A102\"");
            });
        }

        [Fact]
        public void ChosenReportShowsItsItems()
        {
            HostedDomain.Run(() =>
            {
                SiteClient client = LoggedIn(6);
                string page = client.Get("Report");
                Assert.Contains(">Shift summary</option>", page);
                Assert.Contains(">Tank levels</option>", page);
                // Posting the report number must mark the page with the chosen report.
                Assert.Contains("data-report-number=\"2\"", client.Post("Report", "ReportNumber", "2"));
                // The first poll asks for report 2. Polling continues until the report's last
                // item, "Shift C: 0 alarms", has arrived.
                string items = client.Poll("report_event", "Shift C: 0 alarms", 2);
                Assert.Contains("\"respType\":\"report\"", items);
            });
        }

        [Fact]
        public void PasswordChangeFailsWithAWrongPasswordAndSucceedsWithTheRightOne()
        {
            HostedDomain.Run(() =>
            {
                SiteClient client = LoggedIn(7);
                Assert.Contains("The current password is incorrect or the new password is invalid.",
                    client.Post("Account/ChangePassword", "OldPassword", "wrong1", "NewPassword", "secret2", "ConfirmPassword", "secret2"));
                Assert.Contains("Your password has been changed successfully.",
                    client.Post("Account/ChangePassword", "OldPassword", "secret1", "NewPassword", "secret2", "ConfirmPassword", "secret2"));
                // After the change, the old password must be refused and only the new one must log
                // in.
                Assert.Contains("The user name or password provided is incorrect.", new SiteClient().LogIn("webuser7", "webapp7"));
                Assert.Contains("id=\"alarmTable\"", new SiteClient().LogIn("webuser7", "webapp7", "secret2"));
            });
        }

        [Fact]
        public void LogOffEndsTheSession()
        {
            HostedDomain.Run(() =>
            {
                SiteClient client = LoggedIn(8);
                string page = client.Get("Account/LogOff/false");
                // The logoff redirects to the login page with False in the path, and the page must
                // not show the session-expired message.
                Assert.Equal("/Account/Login/False", client.Url);
                Assert.DoesNotContain("Session has expired", page);
                // After logoff, the summary must show the login form instead of the alarms.
                Assert.Contains("id=\"UserName\"", client.Get("Alarm/Summary"));
            });
        }

        [Fact]
        public void ExpiredSessionIsSentToLogInAgain()
        {
            HostedDomain.Run(() =>
            {
                SiteClient client = LoggedIn(9);
                var expired = new SiteClient();
                foreach (Cookie cookie in client.Cookies.GetCookies(new Uri("http://127.0.0.1:" + SiteUnderTest.PORT + "/")))
                {
                    // Every cookie except the session cookie is copied, so the site sees a
                    // logged-in user with no session.
                    if (cookie.Name != "ASP.NET_SessionId")
                    {
                        expired.Cookies.Add(cookie);
                    }
                }
                Assert.Contains("Session has expired.  Please log in.", expired.Get("Alarm/Summary"));
            });
        }

        [Fact]
        public void EventCompletedAnswersEachResponseTypeAsAJsonString()
        {
            // The controller is created directly, with no site or server behind it.
            var controller = new AsyncEventController();
            // EventCompleted's result carries its answer as a JSON string in Data, which is parsed
            // here so its fields can be checked.
            Func<object, string, JObject> answer = (resp, type) => JObject.Parse((string)controller.EventCompleted(resp, "c1", type).Data);

            // An alarm list comes back as a respData array of alarm objects.
            JObject alarms = answer(new List<AlarmModel> { new AlarmModel { Id = "A1", Description = "Tank" } }, "alarm");
            Assert.Equal("alarm", (string)alarms["respType"]);
            Assert.Equal("Tank", (string)alarms["respData"][0]["Description"]);
            // A report list comes back as an object holding its ReportItems.
            JObject report = answer(new ReportItemList { ReportNumber = 2, ReportItems = new List<ReportItem> { new ReportItem { Body = "Shift A" } } }, "report");
            Assert.Equal("report", (string)report["respType"]);
            Assert.Equal("Shift A", (string)report["respData"]["ReportItems"][0]["Body"]);
            // Every other response type passes its text through as respData unchanged.
            foreach (string type in new[] { "error", "error_fatal", "timeout", "cancellation", "termination", "refresh_request" })
            {
                JObject json = answer("text of " + type, type);
                Assert.Equal(type, (string)json["respType"]);
                Assert.Equal("text of " + type, (string)json["respData"]);
            }
        }
    }
}
