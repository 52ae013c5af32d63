using System.Collections.Generic;
using System.Xml.Serialization;

namespace ELVAZO.NetworkClient.Model
{
    public class LoginInformation
    {
        public List<ConfigClient> Configurations { get; set; }

        /// <summary>
        /// Wird jedes Mal beim Manager abgefragt und nicht in der logininfo.xml gespeichert.
        /// </summary>
        [XmlIgnore]
        public List<SessionInfo> ActiveSessions { get; set; }

        public LoginInformation()
        {
            Configurations = new List<ConfigClient>();
            ActiveSessions = new List<SessionInfo>();
        }
    }
}
