using System;
using System.Diagnostics;

namespace ELVAZO.NetworkClient.Resources.Elevation
{
    public static class LookupAccountName
    {
        /// <summary>
        /// Kennung der Anmeldung: gleich für alle Prozesse einer Anmeldung (Benutzer und Sitzung).
        /// </summary>
        public static string GetLogonId()
        {
            return Environment.UserName + "_" + Process.GetCurrentProcess().SessionId;
        }
    }
}
