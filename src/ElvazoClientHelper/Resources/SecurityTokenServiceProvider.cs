/*
 * Gets session tokens from a WCF authentication service and checks whether single sign-on is
 * available there. Connect opens a channel to the service on the given host and pings it, so a
 * server that cannot be reached fails at connect time. CreateClaims builds the claims sent with
 * each request from the client configuration and details of this machine; the session overload
 * adds the login data. CheckIntegratedSecurity reports its result as a bool and swallows errors,
 * while GenerateSessionToken picks integrated or password login and raises LoginFailedException on
 * failure. The logger and the assembly version are static and shared by all calls.
 */
namespace ELVAZO.NetworkClient.Resources
{
    using ELVAZO.NetworkClient.Exceptions;
    using ELVAZO.NetworkClient.Model;
    using System;
    using System.ServiceModel;
    using System.Reflection;

    public static class SecurityTokenServiceProvider
    {
        static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read once when the type loads and sent as ClientVersion in every claims object.
        /// </summary>
        static readonly string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// The hostname is placed between a fixed scheme and a fixed port and path, so callers must
        /// pass a bare host name, not a full URL.
        /// </summary>
        static IAuthenticationProvider Connect(string hostname, string user, string password)
        {
            EndpointAddress address = new EndpointAddress("http://" + hostname + ":309/ELVAZO/AuthenticationService");

            // The five-second open timeout limits how long a call waits for an unreachable server.
            WSHttpBinding binding = new WSHttpBinding(System.ServiceModel.SecurityMode.Message)
                                        {
                                            OpenTimeout = TimeSpan.FromSeconds(5)
                                        };

            ChannelFactory<IAuthenticationProvider> factory = new ChannelFactory<IAuthenticationProvider>(binding, address);

            // Explicit Windows credentials are set only when both user and password are non-empty;
            // otherwise the factory keeps its default client credentials.
            if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
            {
                factory.Credentials.Windows.ClientCredential.Domain = string.Empty;
                factory.Credentials.Windows.ClientCredential.UserName = user;
                factory.Credentials.Windows.ClientCredential.Password = password;
            }

            IAuthenticationProvider proxy = factory.CreateChannel();
            
            // Ping forces a round trip, so a failing connection throws here instead of at the
            // first real call.
            proxy.Ping();

            return proxy;
        }

        /// <summary>
        /// Builds the configuration claims first and then overwrites UserName, replacing the local
        /// account name with the login user id.
        /// </summary>
        static AuthenticationClaims CreateClaims(SessionData sessionData)
        {
            AuthenticationClaims result = CreateClaims(sessionData.ConfigClient);
            result.UserName = sessionData.LoginUserId;
            result.LoginProgram = sessionData.LoginProgram;
            result.LoginLicenseKey = sessionData.LoginLicenseKey;
            result.SingleSignOn = sessionData.LoginSingleSignOn;
            return result;
        }

        static AuthenticationClaims CreateClaims(ConfigClient clientConfig)
        {
            AuthenticationClaims result = new AuthenticationClaims
                                              {
                                                  UserName = Environment.UserName,
                                                  ConfigurationName = clientConfig.Name,
                                                  ServerAddress = clientConfig.ServerAddress,
                                                  Library = clientConfig.Library,
                                                  Port = clientConfig.Port,
                                                  UseSsl = clientConfig.UseSsl,
                                                  ClientVersion = version,
                                                  Workstation = Environment.MachineName,
                                                  OperatingSystem = Environment.OSVersion.ToString()
                                              };

            return result;
        }

        /// <summary>
        /// Any exception, including a failed connect or ping, is logged at debug level and reported
        /// as false.
        /// </summary>
        public static bool CheckIntegratedSecurity(string authenticationServiceUrl, ConfigClient clientConfig)
        {
            try
            {
                IAuthenticationProvider host = Connect(authenticationServiceUrl, null, null);
                return host.CheckIntegratedSecurity(CreateClaims(clientConfig));
            }
            catch (Exception ex)
            {
                logger.DebugException(ex, "Single Sign On ist nicht verfügbar.");
            }
            return false;
        }

        public static GetTokenResult GenerateSessionToken(SessionData sessionData)
        {
            IAuthenticationProvider host = null;

            try
            {
                // This default failure result is returned when password login throws, because the
                // inner catch only logs.
                GetTokenResult result = new GetTokenResult
                                            {
                                                Success = false,
                                                Message = "Es ist keine Verbindung zum Anmeldeserver verfügbar."
                                            };

                // On the single sign-on path, an unsuccessful token throws LoginFailedException,
                // which the outer catch wraps in a second LoginFailedException.
                if (sessionData.LoginSingleSignOn)
                {
                    host = Connect(sessionData.ConfigClient.AuthenticationServiceUrl, null, null);
                    result = host.GetToken(CreateClaims(sessionData));
                    if (!result.Success)
                    {
                        throw new LoginFailedException("Es wurde kein Token generiert.");
                    }
                    return result;
                }
                else
                {
                    try
                    {
                        host = Connect(sessionData.ConfigClient.AuthenticationServiceUrl, sessionData.LoginUserId, sessionData.LoginPassword);

                        if (host != null)
                        {
                            // The service's result is returned as is, so callers must check
                            // Success even when no exception occurs.
                            return host.GetToken(CreateClaims(sessionData));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.DebugException(ex, "Fehler bei einer manuellen Authentifizierung am Anmeldeserver.");
                    }
                }

                return result; 
            }
            catch (Exception ex)
            {
                throw new LoginFailedException("Fehler bei der Authentifizierung am Anmeldeserver.", ex);
            }
        }
    }
}
