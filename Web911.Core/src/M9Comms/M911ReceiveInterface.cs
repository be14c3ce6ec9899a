using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Cryptography;
using ValleVex;
using Newtonsoft.Json;
using Melvanor.Server;
using System.Linq;

namespace Web911.Core.M9Comms
{
    /// <summary>
    /// Handlers return the status that ProcessAsyncReceive maps onto the HTTP status line sent back
    /// over the same stream.
    /// </summary>
    public delegate ServerRequestStatus HandleMobileRequestDelegate(string requestName, string message, System.Net.Security.SslStream workStream);
    public delegate void HandleChannelOpenErrorDelegate(string requestName, string message, string clientID);
    public delegate void SecureConnectionResultsCallback(object sender, SecureConnectionResults args);


    /// <summary>
    /// The numeric values match the HTTP status codes written back for OK, 400 and 401; any other
    /// value, including 503, is answered as 500.
    /// </summary>
    public enum ServerRequestStatus { OK = 200, BAD_REQUEST = 400, CLIENT_NOT_REGISTERED = 401,  SERVER_ERROR = 500, SERVICE_UNAVAILABLE = 503 };

    /// <summary>
    /// Reads framed messages from one secure stream at a time; m_secureStream is replaced on every
    /// BeginReceiveFromServer, so responses always go to the most recently started stream.
    /// </summary>
    public class M911ReceiveInterface
    {
        public const String REGISTRATION_SUCCESSFUL = "registerwithserver_successful";
        public const String REGISTRATION_UNSUCCESSFUL = "registerwthserver_unsuccessful";
        public const String UNREGISTRATION_SUCCESSFUL = "unregisterwithserver_successful";
        public const String CHANNEL_LOST = "channel_lost";
        public const String CHANNEL_OPEN_FAILURE = "channel_open_failure";

        public event HandleMobileRequestDelegate ServerRequestReceived;
        public event HandleChannelOpenErrorDelegate ServerChannelOpenError;

        private class clientRequest
        {
            public String requestName;
            public String status;
            public String payload;
        }

        private SslStream m_secureStream;
        private object requestLock = new object();

        #region Constructors
        public M911ReceiveInterface()
        {
        }
        #endregion
        
        /// <summary>
        /// Throws NullReferenceException if no handler is attached to ServerChannelOpenError.
        /// </summary>
        public void ErrorOpeningServerChannel(String clientID)
        {
            this.ServerChannelOpenError(M911ReceiveInterface.CHANNEL_OPEN_FAILURE, "Unable to open channel to Mobile-911.", clientID);
        }

        /// <summary>
        /// Starts a fresh receive loop with its own buffer and string builder; each completed read
        /// posts the next one until the peer sends zero bytes.
        /// </summary>
        public void BeginReceiveFromServer(SslStream secureStream)
        {
            AsyncStateObject state = new AsyncStateObject();

            m_secureStream = secureStream;

            state.sslStream = m_secureStream;

            doAsyncReceive(state);
        }

        private void doAsyncReceive(AsyncStateObject state)
        {
            try
            {
                // Reads up to BUFFER_SIZE bytes, the size of the buffer in AsyncStateObject. Failures
                // are only logged, so the receive loop stops silently.
                state.sslStream.BeginRead(state.buffer, 0, AsyncStateObject.BUFFER_SIZE, this.ProcessAsyncReceive, state);
            }
            catch (ArgumentNullException e)
            { Logging.LogErrorMessage("BeginRead ArgumentNullException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (ArgumentException e)
            { Logging.LogErrorMessage("BeginRead ArgumentException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (SocketException e)
            { Logging.LogErrorMessage("BeginRead SocketException caught: SocketErrorCode {0}, Source {1}, Message {2}", e.SocketErrorCode, e.Source, e.Message); }
            catch (ObjectDisposedException e)
            { Logging.LogErrorMessage("BeginRead ObjectDisposedException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (IOException e)
            { Logging.LogErrorMessage("BeginRead IOException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (InvalidOperationException e)
            { Logging.LogErrorMessage("BeginRead InvalidOperationException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (Exception e)
            { Logging.LogErrorMessage("BeginRead Exception caught: Source {0}, Message {1}", e.Source, e.Message); }

        }

        /// <summary>
        /// Any EndRead failure is logged and reported as 0 bytes, which the caller treats the same
        /// as the peer closing the channel.
        /// </summary>
        private int endRead(SslStream s, IAsyncResult result)
        {
            try
            {
                return s.EndRead(result);
            }
            catch (ArgumentNullException e)
            { Logging.LogWarnMessage("EndRead ArgumentNullException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (ArgumentException e)
            { Logging.LogWarnMessage("EndRead ArgumentException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (SocketException e)
            { Logging.LogWarnMessage("EndRead SocketException caught: SocketErrorCode {0}, Source {1}, Message {2}", e.SocketErrorCode, e.Source, e.Message); }
            catch (ObjectDisposedException e)
            { Logging.LogWarnMessage("EndRead ObjectDisposedException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (IOException e)
            { Logging.LogWarnMessage("EndRead IOException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (InvalidOperationException e)
            { Logging.LogWarnMessage("EndRead InvalidOperationException caught: Source {0}, Message {1}", e.Source, e.Message); }
            catch (Exception e)
            { Logging.LogWarnMessage("EndRead Exception caught: Source {0}, Message {1}", e.Source, e.Message); }
            // Reached only after an exception; makes a failed read indistinguishable from a clean
            // close.
            return 0;
        }

        public void ProcessAsyncReceive(IAsyncResult result)
        {
            AsyncStateObject state = (AsyncStateObject)result.AsyncState;
            SslStream secureStream = state.sslStream;

            int bytes = this.endRead(secureStream, result);
            Logging.LogInfoMessage("M9MobileClientSocketService: Received {0} bytes from Secure Stream.", bytes);

            if (bytes > 0)
            {
                // Get the data and do something with it.
                Decoder d = UTF8Encoding.UTF8.GetDecoder();
                // The bytes are decoded as UTF-8, the server's encoding, and the text is kept.
                char[] chars = new char[d.GetCharCount(state.buffer, 0, bytes)];
                d.GetChars(state.buffer, 0, bytes, chars, 0);

                state.sb.Append(chars);

                // A message ends at the first blank line ("\r\n\r\n"); until it appears, reads
                // keep accumulating. The bytes != 0 check is always true inside this branch.
                if ((state.sb.ToString().IndexOf("\r\n\r\n") == -1) && (bytes != 0))
                {
                    // All of the data has not been received.
                    // Continue reading.
                    Logging.LogWarnMessage("M9MobileClientSocketService: End of message indicator not found, receive continuing...");
                    doAsyncReceive(state);
                }
                else
                {
                    // All the data has arrived; put it in response.

                    Logging.LogDebugMessage("M9MobileClientSocketService: Begin new message processing.");

                    // One read may hold several messages; each one up to its blank line is
                    // handled in turn, and a partial one stays for the next read.
                    String received = state.sb.ToString();
                    int end;
                    while ((end = received.IndexOf("\r\n\r\n")) != -1)
                    {
                    // Splitting on CRLF with empty entries kept leaves the payload third from last,
                    // then two empty strings, which analyzeReceivedData relies on.
                    String[] headers = received.Substring(0, end + 4).Split(new String[] { "\r\n" }, StringSplitOptions.None);
                    clientRequest cr = analyzeReceivedData(headers);
                    if (cr.status == "POST_DATA_OK")
                    {

                        // Parse the Request and call the Request Handler

                        String response;

                        // Call the Request handler with the request name and Request Payload
                        ServerRequestStatus requestStatus = ServerRequestReceived(cr.requestName, cr.payload, secureStream);

                        // Throws NullReferenceException if no handler is attached to
                        // ServerRequestReceived; the exception escapes the read callback.
                        if (requestStatus == ServerRequestStatus.OK)
                        {
                            // Send response back to Requester.
                            response = "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                        }
                        else if (requestStatus == ServerRequestStatus.BAD_REQUEST)
                        {
                            response = "HTTP/1.1 400 Bad Request\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                        }
                        else if (requestStatus == ServerRequestStatus.CLIENT_NOT_REGISTERED)
                        {
                            // Client is not registered
                            response = "HTTP/1.1 401 Not Registered\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                        }
                        else
                        {
                            // Send Server Error back to Requester.
                            response = "HTTP/1.1 500 Internal Error\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                        }
                        // The reply is written to m_secureStream, not to the stream that delivered
                        // this message.
                        sendResponseToServer(response);
                    }
                    else if (cr.status == "POST_DATA_ERROR")
                    {
                        Logging.LogErrorMessage("Received a Bad request from server");
                        // Return a 400 Bad Request to the Server

                        String response = "HTTP/1.1 400 Unknown Request\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                        sendResponseToServer(response);
                        // Send response back to Requester.
                    }
                    else if (cr.status == "RESPONSE_DATA_REGISTER")
                    {
                        // Registration replies get no answer; only the handler sees them.
                        // RESPONSE_DATA_OK results fall through every branch and are silently
                        // dropped.
                        Logging.LogDebugMessage("Received a RegisterWithServer response from server");
                        // This is our register response from the server

                        // Call the Request handler with the request name and Request Payload
                        ServerRequestReceived(cr.requestName, cr.payload, secureStream);

                    }
                    else if (cr.status == "GET_DATA_ERROR")
                    {
                        Logging.LogErrorMessage("Received a Bad HTTP message from server");
                        // Return a 400 Bad Message to the Server

                        String response = "HTTP/1.1 400 Bad Message\r\nContent-Type: text/html\r\nContent-Length: 0\r\n\r\n";
                        sendResponseToServer(response);
                        // Send response back to Requester.
                    }

                    received = received.Substring(end + 4);
                    }
                    state.sb.Clear();
                    state.sb.Append(received);

                    doAsyncReceive(state);
                }

                Logging.LogDebugMessage("M9MobileClientSocketService: End new message processing.");

            }
            else
            {
                // A zero-byte read marks the end of the loop: handlers are told with CHANNEL_LOST
                // and no further read is posted.
                Logging.LogWarnMessage("Mobile-911 has terminated or closed the channel.");
                this.ServerRequestReceived(M911ReceiveInterface.CHANNEL_LOST, "Mobile-911 has terminated or closed the channel.", secureStream);
                secureStream.Close();
            }
        }

        #region Private Functions

        /// <summary>
        /// Classifies one framed message. Lines without a known verb stay GET_DATA_ERROR; a POST
        /// defaults to POST_DATA_ERROR until command and framing check out.
        /// </summary>
        private clientRequest analyzeReceivedData(String[] headers)
        {
            clientRequest retVal = new clientRequest();
            retVal.status = "GET_DATA_ERROR";

            if (headers.Length > 0)
            {
                // A first line without a space makes response[1] throw IndexOutOfRangeException in
                // both branches below.
                String[] response = headers[0].Split(' ');
                if (response[0].Trim() == "POST")
                {
                    // We're looking for a POST request

                    retVal.status = "POST_DATA_ERROR";

                    // Split the response line; ie "POST /SendAlarmMessage HTTP/1.1"

                    // Check whether the command is supported
                    string cmd = checkCommand(response[1].Trim());
                    if (cmd != null)
                    {
                        // Since the split always ends with an empty entry after the terminator,
                        // this check only fails when text follows the blank line.
                        if (headers[headers.Length - 1] == "") // look at the next to last line; last one is blank
                        {
                            // get the command and its payload
                            retVal.requestName = cmd;
                            // Only the single line just before the terminator is taken as payload;
                            // "POST /sendalarmmessage HTTP/1.1\r\n{json}\r\n\r\n" splits into the
                            // request line, "{json}", "" and "", so that is the third entry from
                            // the end.
                            retVal.payload = headers[headers.Length - 3].Trim();
                            retVal.status = "POST_DATA_OK";
                        }
                    }
                }
                else if (response[0].Trim() == "HTTP/1.1")
                {
                    // we just processed our register request and got a response
                    // Look at response[1]->201 to see if we registered successfully.
                    string resp = response[1].Trim();
                    retVal.payload = "";
                    // Only 201 counts as successful registration; 202, 303 and 204 are
                    // acknowledged with no handler call.
                    if (resp == "201")
                    {
                        retVal.status = "RESPONSE_DATA_REGISTER";
                        retVal.requestName = REGISTRATION_SUCCESSFUL;
                    }
                    else if (resp == "202")
                    {
                        // unsuccessful register or unregister, no payload
                        retVal.status = "RESPONSE_DATA_OK";
                        retVal.requestName = "NA";
                    }
                    else if (resp == "303")
                    {
                        // we just processed an unregister request and got a response
                        retVal.status = "RESPONSE_DATA_OK";
                        retVal.requestName = "NA";
                    }
                    else if (resp == "204")
                    {
                        retVal.status = "RESPONSE_DATA_OK";
                        retVal.requestName = "NA";
                    }
                    else
                    {
                        // Any other status leaves status at GET_DATA_ERROR, so the caller answers
                        // with 400 Bad Message rather than passing this name on.
                        retVal.requestName = REGISTRATION_UNSUCCESSFUL;
                    }
                }
            }

            return retVal;
        }


        /// <summary>
        /// Matching is case-insensitive and ignores any query string; "/SendAlarmMessage?x=1"
        /// returns "sendalarmmessage". Returns null for unknown commands.
        /// </summary>
        private String checkCommand(String req)
        {
            // Split the command from the command line
            String[] requestCmd = req.Split('?');


            // Commands Mobile-911 may post back to this listener.
            String[] myCmds = { "/sendalarmmessage", "/sendreportresponse", "/senderrormessage", "/sendrefreshrequest" };

            // Find the command in the command array.

            int i = Array.IndexOf(myCmds, requestCmd[0].ToLower());
            if (i != -1)
            {
                // Found a command ...
                String s = myCmds[i];
                s = s.Substring(1, s.Length - 1);
                return s;
            }
            return null;
        }


        /// <summary>
        /// Writes the response; failures are only logged and the caller never learns the response
        /// was not sent.
        /// </summary>
        private void sendResponseToServer(String respMessage)
        {
            try
            {
                // Transform the response message into a ByteArray

                Byte[] responseBytes = System.Text.Encoding.UTF8.GetBytes(respMessage);

                // Send the Response back; written under the stream's lock, as M911SendInterface
                // writes requests, because an SslStream takes one write at a time.

                lock (m_secureStream)
                {
                    m_secureStream.Write(responseBytes, 0, responseBytes.Length);
                }
                Logging.LogDebugMessage(String.Format("HTTP RESPONSE: Sent {0} bytes to Mobile-911 ", responseBytes.Length));
            }
            catch (ArgumentNullException e)
            {
                Logging.LogErrorMessage("ArgumentNullException caught. Source : {0}, Message : {1}", e.Source, e.Message);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logging.LogErrorMessage("ArgumentOutOfRangeException caught. Source : {0}, Message : {1}", e.Source, e.Message);
            }
            catch (SocketException e)
            {
                Logging.LogErrorMessage("SocketException caught. Source : {0}, Message : {1}", e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Logging.LogErrorMessage("ObjectDisposedException caught. Source : {0}, Message : {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                Logging.LogErrorMessage("Exception caught. Source : {0}, Message : {1}", e.Source, e.Message);
            }
        }


        /// <summary>
        /// Completes an asynchronous write of a response; static because it uses only the stream
        /// carried in the state object.
        /// </summary>
        public static void processAsyncSend(IAsyncResult result)
        {
            try
            {
                AsyncStateObject state = (AsyncStateObject)result.AsyncState;

                state.sslStream.EndWrite(result);
            }
            catch (ArgumentNullException e)
            {
                Logging.LogErrorMessage("EndWrite ArgumentNullException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (ArgumentException e)
            {
                Logging.LogErrorMessage("EndWrite ArgumentException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (SocketException e)
            {
                Logging.LogErrorMessage("EndWrite SocketException caught: SocketErrorCode {0}, Source {1}, Message {2}", e.SocketErrorCode, e.Source, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Logging.LogErrorMessage("EndWrite ObjectDisposedException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (IOException e)
            {
                Logging.LogErrorMessage("EndWrite IOException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (InvalidOperationException e)
            {
                Logging.LogErrorMessage("EndWrite InvalidOperationException caught: Source {0}, Message {1}", e.Source, e.Message);
            }
            catch (Exception e)
            {
                Logging.LogErrorMessage("EndWrite Exception caught: Source {0}, Message {1}", e.Source, e.Message);
            }
        }

        #endregion


    }
}
