/*
 * Holds one connection configuration: name, server, library, port, SSL flag and authentication
 * server; presentation settings are attached at runtime and left out of XML.
 */
using System.Xml.Serialization;

namespace ELVAZO.NetworkClient.Model
{
    public class ConfigClient
    {
        public string Name { get; set; }
        public string ServerAddress { get; set; }
        public string Library { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }

        /// <summary>
        /// Hostname des Anmeldeservers
        /// </summary>
        public string AuthenticationServiceUrl { get; set; }

        [XmlIgnore]
        public ConfigPresentation PresentationConfig { get; set; }
    }
}
