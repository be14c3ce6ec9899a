using System;
using System.Net.Security;

namespace Web911.Core.M9Comms
{
    /// <summary>
    /// The outcome of one SecureStreamClient connection: the authenticated stream, or the
    /// exception that ended the attempt, with the session that asked for it.
    /// </summary>
    public class SecureConnectionResults
    {
        public SslStream SecureStream { get; private set; }
        public Exception AsyncException { get; private set; }
        public string SessionID { get; private set; }

        public SecureConnectionResults(SslStream secureStream, string sessionID)
        {
            SecureStream = secureStream;
            SessionID = sessionID;
        }

        public SecureConnectionResults(Exception asyncException, string sessionID)
        {
            AsyncException = asyncException;
            SessionID = sessionID;
        }
    }
}
