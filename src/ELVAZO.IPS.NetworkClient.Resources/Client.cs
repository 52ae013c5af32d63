/*
 * Calls the manager that runs for the current Windows logon over a local named pipe. Each public
 * method hands one IManager operation to Call, together with the value to return if the call
 * fails. Call opens a channel, runs the operation and closes the factory. Any exception is logged
 * at debug level and the caller gets that fallback value instead of an error.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Resources.Elevation;

namespace ELVAZO.NetworkClient.Resources
{
    /// <summary>
    /// WCF Client des Managers dieser Anmeldung
    /// </summary>
    public static class Client
    {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool RegisterInstance(SessionInfo sessionInfo)
        {
            // If the manager cannot be reached, the result is false, the same as a refused
            // registration.
            return Call(manager => manager.RegisterInstance(sessionInfo), false);
        }

        public static SessionInfo GetInstanceByPid(int pid)
        {
            return Call(manager => manager.GetInstanceByPid(pid), null);
        }

        public static SessionInfo[] GetActiveSessions()
        {
            // If the call fails, the result is an empty array rather than null, so callers can
            // enumerate it without a check.
            return Call(manager => manager.GetAllInstances(), new SessionInfo[0]);
        }

        private static T Call<T>(Func<IManager, T> call, T noManagerResult)
        {
            ChannelFactory<IManager> factory = null;
            try
            {
                // The pipe name ends in the logon id, which is user name plus session id. A user U
                // in session 1 reaches ..._Manager_U_1, so each logon talks only to its own
                // manager.
                string uri = "net.pipe://localhost/ElvazoClientNET_Manager_" + LookupAccountName.GetLogonId();
                factory = new ChannelFactory<IManager>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport), new EndpointAddress(uri));
                T result = call(factory.CreateChannel());
                factory.Close();
                return result;
            }
            catch (Exception ex)
            {
                // This block also catches exceptions thrown by the operation itself, not only
                // connection errors, and all of them are reported as an unreachable manager.
                logger.DebugException(ex, "Der Manager ist nicht erreichbar.");
                if (factory != null)
                {
                    // Abort rather than Close, because the factory may already be faulted here and
                    // Close could throw again inside the handler.
                    factory.Abort();
                }
                return noManagerResult;
            }
        }
    }
}
