/*
 * XML-serializable settings that choose between discovery and a configured list of addresses.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace Melvanor.Common
{
    [System.Serializable]
    public class BridgeConfiguration
    {
        #region Public Properties

        [XmlElement(ElementName = "UseDiscovery")]
        public bool UseDiscovery { get; set; }

        [XmlArray(ElementName = "Addresses")]
        public List<AddressConfiguration> Addresses { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Discovery is on by default, and the list starts empty rather than null, so callers can
        /// add to it at once.
        /// </summary>
        public BridgeConfiguration()
        {
            this.Addresses = new List<AddressConfiguration>();
            this.UseDiscovery = true;
        }

        #endregion
    }
}
