/*
 * Collects what one client session knows: login parameters, the chosen configuration, token,
 * server features, version, library and screens. GenerateSessionInfo extracts the subset the
 * manager keeps about a session.
 */
using System.Collections.Generic;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model
{
    public class SessionData
    {
        public string LoginProgram { get; set; }
        public string LoginFkt { get; set; }
        public string LoginLsf { get; set; }
        public string LoginRes { get; set; }
        public string LoginIdx { get; set; }
        public string ExtendedIndex { get; set; }
        public string LoginConfig { get; set; }
        public bool LoginAlwaysPrompt { get; set; }
        public string LoginUserId { get; set; }
        public string LoginPassword { get; set; }
        public MaskFile LoginNcm { get; set; }
        public bool LoginSingleSignOn { get; set; }
        public bool LoginFirstSignon { get; set; }
        public string LoginLicenseKey { get; set; }

        public ConfigClient ConfigClient { get; set; }
        public string SessionToken { get; set; }
        public List<ServerFeature> ServerFeatures { get; set; }
        public decimal SessionVersionElvazo { get; set; }
        public string SessionLibrary { get; set; }
        public List<ScreenStructure> Screens { get; set; }
        public bool IsMultimediaFolderCleared { get; set; }

        public SessionData()
        {
            // New sessions start as first sign-on, with empty feature and screen lists rather than
            // null.
            LoginFirstSignon = true;
            ServerFeatures = new List<ServerFeature>();
            Screens = new List<ScreenStructure>();
        }

        public bool IsFeatureSupported(ServerFeature feature)
        {
            // The null check is needed because ServerFeatures has a public setter; a null list
            // means no feature is supported.
            return ServerFeatures != null && ServerFeatures.Contains(feature);
        }

        public SessionInfo GenerateSessionInfo()
        {
            // The new SessionInfo shares the ConfigClient and ServerFeatures objects with this
            // session, so later changes to them show in both; process id, Hidden and the process
            // stay unset.
            return new SessionInfo
            {
                ConfigClient = ConfigClient,
                LoginUserId = LoginUserId,
                LoginPassword = LoginPassword,
                SessionToken = SessionToken,
                LoginSingleSignOn = LoginSingleSignOn,
                ServerFeatures = ServerFeatures
            };
        }
    }
}
