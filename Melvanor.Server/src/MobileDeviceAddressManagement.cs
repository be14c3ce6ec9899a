using System.Collections.Generic;
using System.Net.Security;

namespace Melvanor.Server
{
    public class MobileDeviceAddressManagement
    {
        /// <summary>
        /// Static, so every instance and the static methods share one map keyed by device address;
        /// the methods here lock it, since every client's requests arrive on their own thread.
        /// </summary>
        private static Dictionary<string , MobileDeviceData> m_deviceData = new Dictionary<string, MobileDeviceData>();

        /// <summary>
        /// A repeat address replaces the earlier entry, so each address maps to at most one device
        /// record.
        /// </summary>
        public void AddDeviceData( string address, MobileDeviceData mda )
        {
            lock ( m_deviceData )
            {
                if ( m_deviceData.ContainsKey( address ) )
                {
                    m_deviceData.Remove( address );
                    m_deviceData.Add( address, mda );
                }
                else
                {
                    m_deviceData.Add( address, mda );
                }
            }
        }

        //Remove by non-address key
        public static void RemoveDeviceData( SslStream workSslStream )
        {
            if ( workSslStream == null )
                return;

            // Matches by reference on the send stream; every match is removed (one stream may
            // stand under several addresses), and an unknown stream leaves the map unchanged.
            string address = null;

            lock ( m_deviceData )
            {
                foreach ( KeyValuePair<string, MobileDeviceData> mdd in m_deviceData )
                {
                    if ( mdd.Value.mdd_sendSslStream == workSslStream )
                    {
                        address = mdd.Key;
                        // Breaking before Remove is required, since changing the dictionary while
                        // enumerating it throws.
                        break;
                    }
                }
                if ( address != null )
                {
                    m_deviceData.Remove( address );
                    RemoveDeviceData( workSslStream );
                }
            }
        }

        public static SslStream GetDeviceSendSslStream( string address )
        {
            if ( address == null )
                return null;

            MobileDeviceData mdd = null;

            lock ( m_deviceData )
                if ( m_deviceData.TryGetValue( address, out mdd ) == false )
                    return null;

            return mdd.mdd_sendSslStream;
        }

        /// <summary>
        /// Returns null when no device uses this stream; a null argument matches an entry whose
        /// send stream is null.
        /// </summary>
        public static string getDeviceAddress( SslStream sslStream )
        {
            lock ( m_deviceData )
            {
                foreach ( KeyValuePair<string, MobileDeviceData> mdd in m_deviceData )
                {
                    if ( mdd.Value.mdd_sendSslStream == sslStream )
                        return mdd.Key;
                }
            }

            return null;
        }

        public static Dictionary<string, MobileDeviceData> GetMobileDeviceData()
        {
            // Returns the live shared map, so callers' changes affect all lookups.
            return m_deviceData;
        }
    }
}
