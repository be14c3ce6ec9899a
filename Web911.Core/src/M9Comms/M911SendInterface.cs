/*
 * Singleton that writes HTTP-style GET requests over an SslStream already connected to the server,
 * and supplies a completion callback for asynchronous writes. SendRequestToServer logs and
 * swallows every exception, so callers get no sign that a send failed. processAsyncSend is shaped
 * as a BeginWrite callback and expects the AsyncState to be an AsyncStateObject carrying the
 * stream.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
using ValleVex;
using Melvanor.Server;

namespace Web911.Core.M9Comms
{
    public class M911SendInterface : ValleVex.Singleton<M911SendInterface>
    {
        /// <summary>
        /// Private, so the only instance is the one the Singleton base provides.
        /// </summary>
        private M911SendInterface()
        {
        }

        public void SendRequestToServer(SslStream secureStream, string message)
        {
            // message is used unchanged as the request target, so it must already be a path and
            // query. For example, "/ReportRequest?address=c1&reportNumber=3" becomes "GET
            // /ReportRequest?address=c1&reportNumber=3 HTTP/1.1". Nothing is URL-encoded.
            string request = String.Format("GET {0} HTTP/1.1\r\n", message);
            request += "Connection: keep-alive\r\n";
            request += "Content-Type: text/html; charset=utf-8\r\n";
            // No body is sent, and the extra CRLF ends the header block.
            request += "Content-Length: 0\r\n\r\n";

            try
            {
                ValleVex.Logging.LogInfoMessage(String.Format("Sending request to server: {0} ", request));

                var byteArray = Encoding.UTF8.GetBytes(request);
                // Written synchronously: under Mono an SslStream's BeginWrite waits for the
                // receive loop's pending BeginRead to finish. The lock keeps requests from several
                // threads whole.
                lock (secureStream)
                {
                    secureStream.Write(byteArray, 0, byteArray.Length);
                }
                ValleVex.Logging.LogDebugMessage(String.Format("Sent {0} bytes to server ", byteArray.Length));
            }
            catch (ArgumentNullException ae)
            {
                // Each catch logs and returns normally, so a failed write looks like a completed
                // call to the caller.
                Logging.LogErrorMessage("ArgumentNullException caught. Source : {0}, Message : {1}", ae.Source, ae.Message);
            }
            catch (ArgumentOutOfRangeException aore)
            {
                Logging.LogErrorMessage("ArgumentOutOfRangeException caught. Source : {0}, Message : {1}", aore.Source, aore.Message);
            }
            catch (SocketException se)
            {
                Logging.LogErrorMessage("SocketException caught. Source : {0}, Message : {1}", se.Source, se.Message);
            }
            catch (ObjectDisposedException ode)
            {
                Logging.LogErrorMessage("ObjectDisposedException caught. Source : {0}, Message : {1}", ode.Source, ode.Message);
            }
            catch (Exception e)
            {
                Logging.LogErrorMessage("Exception caught. Source : {0}, Message : {1}", e.Source, e.Message);
            }
        }

        public void processAsyncSend(IAsyncResult result)
        {
            Logging.LogDebugMessage("Async send complete (IsCompleted = {0} CompletedSynchronously = {1})", result.IsCompleted, result.CompletedSynchronously);
            try
            {
                // A state of any other type makes the cast throw InvalidCastException, which lands
                // in the final catch.
                AsyncStateObject sobj = (AsyncStateObject)result.AsyncState;
                // EndWrite finishes the write started by BeginWrite and raises any error the write
                // hit. Here that error is only logged as a warning.
                sobj.sslStream.EndWrite(result);
            }
            catch (ArgumentNullException ae)
            {
                Logging.LogWarnMessage("EndWrite ArgumentNullException caught: Source {0}, Message {1}", ae.Source, ae.Message);
            }
            catch (ArgumentException are)
            {
                Logging.LogWarnMessage("EndWrite ArgumentException caught: Source {0}, Message {1}", are.Source, are.Message);
            }
            catch (SocketException se)
            {
                Logging.LogWarnMessage("EndWrite SocketException caught: SocketErrorCode {0}, Source {1}, Message {2}", se.SocketErrorCode, se.Source, se.Message);
            }
            catch (ObjectDisposedException ode)
            {
                Logging.LogWarnMessage("EndWrite ObjectDisposedException caught: Source {0}, Message {1}", ode.Source, ode.Message);
            }
            catch (System.IO.IOException ioe)
            {
                Logging.LogWarnMessage("EndWrite IOException caught: Source {0}, Message {1}", ioe.Source, ioe.Message);
            }
            catch (InvalidOperationException ioe)
            {
                Logging.LogWarnMessage("EndWrite InvalidOperationException caught: Source {0}, Message {1}", ioe.Source, ioe.Message);
            }
            catch (Exception e)
            {
                Logging.LogWarnMessage("EndWrite Exception caught: Source {0}, Message {1}", e.Source, e.Message);
            }
        }
    }
}
