/*
 * Describes a session as the manager lists it: process id, visibility, token, configuration,
 * credentials and server features. The Process object is excluded from serialization and has no
 * setter; it is assigned only through SetProcess.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Eine Session, wie sie der Manager kennt (wird per WCF übertragen).
    /// </summary>
    public class SessionInfo
    {
        private Process process;

        public int ProcessId { get; set; }
        public bool Hidden { get; set; }
        public string SessionToken { get; set; }
        public ConfigClient ConfigClient { get; set; }
        public string LoginUserId { get; set; }
        public string LoginPassword { get; set; }
        public bool LoginSingleSignOn { get; set; }
        public List<ServerFeature> ServerFeatures { get; set; }

        [IgnoreDataMember]
        public Process Process
        {
            get { return process; }
        }

        public void SetProcess(Process process)
        {
            this.process = process;
        }
    }
}
