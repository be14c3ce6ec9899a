// Stand-in for a push proxy server, which this machine lacks. It takes the Melvanor Server's push
// requests (POST /pushrequest, a PushRequest JSON) and prints each one instead of passing it on to
// Apple or Google, and answers GET /ppsconfiguration with the periods of its own App.config.
// Usage: mono PushProxy.exe <port>; type 'down' to answer every request with 503 (the server then
// fails over to its next proxy), 'up' to answer again, 'quit' to stop.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Melvanor.Common;
using ValleVex;

namespace PushProxy
{
    public static class Program
    {
        private static volatile bool m_answering = true;

        public static int Main(string[] args)
        {
            int port = Convert.ToInt32(args[0]);
            if (!new HTTPListenerAgent().CreateHTTPListener("127.0.0.1", port, port + 1000, "PushProxy", Answer))
            {
                Console.WriteLine("Unable to listen on 127.0.0.1:{0}", port);
                return 1;
            }
            Console.WriteLine("Push proxy listening on http://127.0.0.1:{0}/", port);

            string command;
            while ((command = Console.ReadLine()) != null && command != "quit")
            {
                if (command == "down" || command == "up")
                {
                    m_answering = command == "up";
                    Console.WriteLine(m_answering ? "Answering requests." : "Not answering requests (503).");
                }
            }
            return 0;
        }

        private static void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string path = context.Request.Url.AbsolutePath.ToLower();
            string body = "";
            if (!m_answering)
            {
                response.StatusCode = 503;
            }
            else if (context.Request.HttpMethod == "POST" && path == "/pushrequest")
            {
                try
                {
                    string json = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    PushRequest push = Json.DeserializeJson<PushRequest>(json);
                    Console.WriteLine("PUSH code={0} platform={1} token={2} badge={3} sound={4} message={5}",
                                      push.pnMelvanorCode, push.pnPlatform, push.pnDeviceToken, push.pnBadge, push.pnSound, push.pnMessage);
                    response.StatusDescription = M9PushNotification.Description(M9PushNotification.PROTOCOL_STATUS_OK);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Bad push request: {0}", ex.Message);
                    response.StatusCode = 400;
                    response.StatusDescription = M9PushNotification.Description(M9PushNotification.PROTOCOL_STATUS_PUSH_FAILED);
                }
            }
            else if (context.Request.HttpMethod == "GET" && path == "/ppsconfiguration")
            {
                var configuration = new PPSConfigurationData
                {
                    failoverRetryPeriod = Convert.ToInt32(ConfigurationManager.AppSettings["failoverRetryPeriod"]),
                    burstAggregationPeriod = Convert.ToInt32(ConfigurationManager.AppSettings["burstAggregationPeriod"])
                };
                body = Json.SerializeJson(configuration, typeof(PPSConfigurationData));
                response.ContentType = M9PushNotification.CONTENT_TYPE_JSON;
            }
            else
            {
                response.StatusCode = 404;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
