/*
 * Holds a host and port pair and checks each value in its property setter. A rejected value shows
 * a message box and leaves the earlier value in place, so a constructor given bad input keeps the
 * field defaults: a null host or port 0.
 */
using System.Windows.Forms;

namespace Melvanor.Common
{
    public class AddressConfiguration
    {
        #region Private Members

        private string _host;
        private int _port;

        #endregion

        #region Public Properties

        public string Host
        {
            get
            {
                return this._host;
            }
            set
            {
                // Null and empty strings both fail here, so Host never changes to either once it
                // has been set.
                if (string.IsNullOrEmpty(value))
                {
                    MessageBox.Show("Host must not be empty.");
                    return;
                }
                this._host = value;
            }
        }

        public int Port
        {
            get
            {
                return this._port;
            }
            set
            {
                // Only 1 to 65535 is kept; for example, 0 or 70000 shows the message and leaves
                // the old port.
                if (value < 1 || value > 65535)
                {
                    MessageBox.Show("Invalid port range. Port number must be in the range 1 - 65535.");
                    return;
                }
                this._port = value;
            }
        }

        #endregion

        #region Constructor

        public AddressConfiguration()
        {
            this.Host = "localhost";
            this.Port = 59110;
        }

        /// <summary>
        /// Both arguments go through the validating setters, so a bad address or port leaves that
        /// field unset.
        /// </summary>
        public AddressConfiguration(string address, int port)
        {
            this.Host = address;
            this.Port = port;
        }

        #endregion
    }
}
