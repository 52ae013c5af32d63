/*
 * Defines the WCF contract of an authentication service and the data it exchanges. A client fills
 * AuthenticationClaims with user, program, license key, connection settings and workstation
 * details, then sends them to CheckIntegratedSecurity for a yes/no answer or to GetToken, whose
 * GetTokenResult carries a success flag, a message and the token.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Dienstvertrag des Anmeldeservers (Single Sign On)
    /// </summary>
    [ServiceContract]
    public interface IAuthenticationProvider
    {
        [OperationContract]
        void Ping();

        [OperationContract]
        bool CheckIntegratedSecurity(AuthenticationClaims claims);

        [OperationContract]
        GetTokenResult GetToken(AuthenticationClaims claims);
    }

    /// <summary>
    /// Only members marked DataMember are serialized, so a new property without the attribute is
    /// never sent to the server.
    /// </summary>
    [DataContract]
    public class AuthenticationClaims
    {
        [DataMember] public string UserName { get; set; }
        [DataMember] public string LoginProgram { get; set; }
        [DataMember] public string LoginLicenseKey { get; set; }
        [DataMember] public bool SingleSignOn { get; set; }
        [DataMember] public string ConfigurationName { get; set; }
        [DataMember] public string ServerAddress { get; set; }
        [DataMember] public string Library { get; set; }
        [DataMember] public int Port { get; set; }
        [DataMember] public bool UseSsl { get; set; }
        [DataMember] public string ClientVersion { get; set; }
        [DataMember] public string Workstation { get; set; }
        [DataMember] public string OperatingSystem { get; set; }
    }

    [DataContract]
    public class GetTokenResult
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string Token { get; set; }
    }
}
