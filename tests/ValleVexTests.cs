/*
 * Exercises the ValleVex helpers on their own: JSON round trips, URL building, the singleton's
 * constructor rule, log4net output, the HTTP listener agent, and script bundling with its route.
 * OneOfAKind and PublicOnly are the two singleton shapes compared, and FreePort hands out loopback
 * ports to the listener test. No hosted domain or server is involved; the bundle test writes
 * scripts under the app domain's base folder and registers its bundle in the global bundle and
 * route tables.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Web.Optimization;
using System.Web.Routing;
using log4net.Appender;
using log4net.Config;
using Melvanor.Common;
using ValleVex;
using ValleVex.Web;
using ValleVex.Web.Optimization;
using Xunit;

namespace Melvanor.Tests
{
    public class OneOfAKind : Singleton<OneOfAKind>
    {
        private OneOfAKind() { }
    }

    /// <summary>
    /// A public constructor, which makes Instance fail when the type is initialized.
    /// </summary>
    public class PublicOnly : Singleton<PublicOnly>
    {
        public PublicOnly() { }
    }

    public static class FreePort
    {
        public static int Next()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and released at
            // once for the caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class ValleVexTests
    {
        [Fact]
        public void JsonRoundTripsADataContract()
        {
            // The message holds quotes, which must be escaped when written and restored when read
            // back.
            var push = new PushRequest { pnMelvanorCode = "code1", pnBadge = 3, pnMessage = "Tank \"A\" high", pnPlatform = "Apple" };

            string json = Json.SerializeJson(push, typeof(PushRequest));
            PushRequest back = Json.DeserializeJson<PushRequest>(json);

            Assert.Contains("\"pnBadge\":3", json);
            Assert.Equal(push.pnMessage, back.pnMessage);
            Assert.Equal("code1", back.pnMelvanorCode);
        }

        [Fact]
        public void UrlJoinsPathsAndQueryParameters()
        {
            // A leading slash in a path part is not doubled, and query parameters after the first
            // are joined with "&".
            string url = new Url("http://127.0.0.1").AppendPath("Alarm").AppendPath("/Ack")
                .AppendQueryStringParameter("id=1").AppendQueryStringParameters(new[] { "a=2", "b=3" }.ToList());

            Assert.Equal("http://127.0.0.1/Alarm/Ack?id=1&a=2&b=3", url);
            // A path part made only of whitespace is refused.
            Assert.Throws<ArgumentException>(() => new Url("x").AppendPath(" "));
        }

        [Fact]
        public void SingletonNeedsAPrivateConstructor()
        {
            Assert.Same(OneOfAKind.Instance, Singleton<OneOfAKind>.Instance);
            // The TypeLoadException caused by PublicOnly's public constructor arrives wrapped in a
            // TypeInitializationException.
            Exception ex = Assert.Throws<TypeInitializationException>(() => PublicOnly.Instance);
            Assert.IsType<TypeLoadException>(ex.InnerException);
        }

        [Fact]
        public void LoggingWritesThroughLog4netUnlessDisabled()
        {
            var appender = new MemoryAppender();
            // A memory appender on the repository of Logging's assembly records what Logging
            // writes; below, events are filtered by its logger name.
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Logging).Assembly), appender);

            // The format arguments are applied: "pump {0} stopped" with 7 renders as "pump 7
            // stopped".
            Logging.LogWarnMessage("pump {0} stopped", 7);
            Logging.LoggingEnabled = false;
            Logging.LogErrorMessage("not written");
            // Logging is switched back on so later logging in the same run still reaches log4net.
            Logging.LoggingEnabled = true;

            var events = appender.GetEvents().Where(e => e.LoggerName == typeof(Logging).FullName).ToList();
            Assert.Single(events);
            Assert.Equal("pump 7 stopped", events[0].RenderedMessage);
            Assert.Equal(log4net.Core.Level.Warn, events[0].Level);
        }

        [Fact]
        public void ListenerAgentAnswersARequest()
        {
            int port = FreePort.Next();
            var agent = new HTTPListenerAgent();
            // The handler writes back the request path, so each response shows which URL was
            // served.
            Assert.True(agent.CreateHTTPListener("127.0.0.1", port, FreePort.Next(), "Test", context =>
            {
                byte[] body = Encoding.UTF8.GetBytes("seen " + context.Request.Url.AbsolutePath);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }));

            using (var client = new WebClient())
            {
                Assert.Equal("seen /ppsconfiguration", client.DownloadString("http://127.0.0.1:" + port + "/ppsconfiguration"));
                Assert.Equal("seen /again", client.DownloadString("http://127.0.0.1:" + port + "/again"));
            }
            // A host name that cannot be resolved makes CreateHTTPListener return false.
            Assert.False(new HTTPListenerAgent().CreateHTTPListener("no-such-host.invalid", port, port, "Test", c => { }));
        }

        [Fact]
        public void BundleIsServedJoinedAtItsVersionedUrl()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");
            Directory.CreateDirectory(folder);
            // Leading spaces and trailing blank lines are trimmed and the -vsdoc file is left out,
            // so the joined output is "var a = 1;\nvar b = 2;".
            File.WriteAllText(Path.Combine(folder, "first.js"), "  var a = 1;\n\n");
            File.WriteAllText(Path.Combine(folder, "second.js"), "var b = 2;\n");
            File.WriteAllText(Path.Combine(folder, "second-vsdoc.js"), "var doc = 3;\n");

            var js = new JsBundle("~/Scripts/testbundle");
            js.AddFiles("~/Scripts/first.js", "~/Scripts/second.js", "~/Scripts/second-vsdoc.js");
            BundleTable.Bundles.Add(js);

            string tag = BundleExtensions.JsBundle(null, "~/Scripts/testbundle").ToString();
            // The tag points at the bundle path with a v parameter of 16 uppercase hex digits.
            Assert.Matches("^<script src=\"/Scripts/testbundle\\?v=[0-9A-F]{16}\" type=\"text/javascript\"></script>$", tag);
            // Adding a file that does not exist throws at once.
            Assert.Throws<FileNotFoundException>(() => new CssBundle("~/Content/none").AddFiles("~/Content/missing.css"));

            var writer = new StringWriter();
            var context = new HttpContext(new HttpRequest("", "http://127.0.0.1/Scripts/testbundle", ""), new HttpResponse(writer));
            // Adding the bundle registered a route at its path; that route's handler is called
            // directly with a hand-built context to render the bundle.
            Route route = RouteTable.Routes.OfType<Route>().First(r => r.Url == "Scripts/testbundle");
            route.RouteHandler.GetHttpHandler(new RequestContext(new HttpContextWrapper(context), new RouteData())).ProcessRequest(context);

            Assert.Equal("var a = 1;\nvar b = 2;", writer.ToString());
            Assert.Equal("text/javascript", context.Response.ContentType);
        }
    }
}
