using System;
using System.Net.Security;

namespace Melvanor.Server
{
    /// <summary>
    /// A connected mobile or web client: the stream the server writes its messages on and the
    /// time of the request that last named its address.
    /// </summary>
    public class MobileDeviceData
    {
        public SslStream mdd_sendSslStream;
        public DateTime mdd_startRequestTime;

        public MobileDeviceData(SslStream sendSslStream)
        {
            mdd_sendSslStream = sendSslStream;
            mdd_startRequestTime = DateTime.Now;
        }
    }
}
