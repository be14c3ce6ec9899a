/*
 * Holds state for one SSL connection: its stream, a fixed-size byte buffer and a StringBuilder for
 * accumulating text.
 */
using System.Text;
using Melvanor.Common;
using System.ServiceProcess;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using Melvanor.Server.SasamatBridge;
using TELTATRA.BusinessCore.Helpers;


namespace Melvanor.Server
{
    public class AsyncStateObject
    {
        public SslStream sslStream = null;
        /// <summary>
        /// Because BUFFER_SIZE is a const, using it before its declaration is valid; each instance
        /// gets its own 2048-byte array.
        /// </summary>
        public byte[] buffer = new byte[BUFFER_SIZE];
        public StringBuilder sb = new StringBuilder();
        public const int BUFFER_SIZE = 2048;
        
    }

}
