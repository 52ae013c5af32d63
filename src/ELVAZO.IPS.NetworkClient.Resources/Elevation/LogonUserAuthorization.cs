using System.Security.Principal;
using System.ServiceModel;

namespace ELVAZO.NetworkClient.Resources.Elevation
{
    /// <summary>
    /// Lässt am Manager nur Aufrufer zu, die unter demselben Windows-Benutzer laufen wie der Manager.
    /// </summary>
    public class LogonUserAuthorization : ServiceAuthorizationManager
    {
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            ServiceSecurityContext caller = operationContext.ServiceSecurityContext;
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                // Callers with no Windows identity are refused. Users are compared by SID, so
                // another user on the same machine is denied.
                return caller != null && caller.WindowsIdentity != null && caller.WindowsIdentity.User == current.User;
            }
        }
    }
}
