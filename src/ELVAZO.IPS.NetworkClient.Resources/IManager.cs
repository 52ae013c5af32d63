/*
 * Declares the WCF operations a client calls on the manager: a liveness ping, registering,
 * removing and listing SessionInfo instances, looking one up by process id, and converting an icon
 * file to a target size.
 */
using System;
using System.ServiceModel;
using ELVAZO.NetworkClient.Model;

namespace ELVAZO.NetworkClient.Resources
{
    /// <summary>
    /// Dienstvertrag des Managers (Named Pipe)
    /// </summary>
    [ServiceContract]
    public interface IManager
    {
        [OperationContract]
        void Ping();

        [OperationContract]
        bool RegisterInstance(SessionInfo sessionInfo);

        [OperationContract]
        void RemoveInstance(SessionInfo sessionInfo);

        [OperationContract]
        SessionInfo[] GetAllInstances();

        [OperationContract]
        SessionInfo GetInstanceByPid(int pid);

        [OperationContract]
        void ConvertIcon(string originalPath, string newPath, DateTime? timestamp, int width, int height, int originalWidth, int originalHeight);
    }
}
