/*
 * Runs a WCF service on a named pipe that keeps a table of client sessions, ends the application
 * once the last session is gone, and converts image files to PNG on request. RegisterServer must
 * open the static host before clients can call in, and UnregisterServer closes it afterwards.
 * Because the service is a single instance with concurrent calls, every caller shares one
 * `instances` list, which is locked around each access. A session leaves the table when its client
 * calls RemoveInstance or when the client process exits and Process_Exited removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.ServiceModel;
using System.Windows.Forms;
using System.ServiceModel.Channels;
using ELVAZO.NetworkClient.Resources.Elevation;
using ELVAZO.NetworkClient.Model;
using System.Drawing.Imaging;
using System.IO;
using System.Drawing;


namespace ELVAZO.NetworkClient.Resources
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Manager : IManager
    {
        public void Ping()
        {
            logger.DebugFormat("Ping empfangen...");
        }

        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set by RegisterServer; UnregisterServer assumes RegisterServer has already run, because
        /// `host` is null before that.
        /// </summary>
        private static ServiceHost host = null;

        public static void RegisterServer()
        {
            // Appending the logon id gives each logon id its own pipe name, so a client has to
            // build the same name to reach this manager.
            string uri = "net.pipe://localhost/ElvazoClientNET_Manager_" + LookupAccountName.GetLogonId();

            logger.DebugFormat("Named Pipe wird registriert: '{0}'", uri);
            host = new ServiceHost(typeof(Manager));
            host.AddServiceEndpoint(typeof(IManager), new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport), uri);
            // Every incoming call passes through LogonUserAuthorization before it reaches an
            // operation.
            host.Authorization.ServiceAuthorizationManager = new LogonUserAuthorization();
            host.Open();
        }

        public static void UnregisterServer()
        {
            host.Close();
        }

        /// <summary>
        /// Shared by all calls to the single service instance and also used as the lock object.
        /// </summary>
        private List<SessionInfo> instances = new List<SessionInfo>();

        public bool RegisterInstance(SessionInfo sessionInfo)
        {
            lock (instances)
            {
                logger.DebugFormat("Eine Registieranforderung wurde empfangen... ID: {0}", sessionInfo.ProcessId);
                // An entry matches on both ProcessId and Hidden, so one process can hold a hidden
                // entry and a visible entry side by side.
                SessionInfo bestehendeSession = instances.FirstOrDefault(x => x.ProcessId == sessionInfo.ProcessId && x.Hidden == sessionInfo.Hidden);
                if (bestehendeSession != null)
                {
                    logger.Debug("Die bestehende Session mit dieser ID wird aktualisiert...");
                    // For a known session only the token is replaced; every other field of the
                    // incoming sessionInfo is discarded.
                    bestehendeSession.SessionToken = sessionInfo.SessionToken;
                }
                else
                {
                    logger.ClientFormat("Eine neue Session mit PID {0} wurde registiert ...", sessionInfo.ProcessId);
                    // The stored session keeps no presentation config, so GetAllInstances and
                    // GetInstanceByPid return it with that value null.
                    sessionInfo.ConfigClient.PresentationConfig = null;
                    // If no process has this id, GetProcessById throws, the exception leaves the
                    // lock, and nothing is added.
                    sessionInfo.SetProcess(Process.GetProcessById(sessionInfo.ProcessId));
                    // The Exited event below is raised only when EnableRaisingEvents is true.
                    sessionInfo.Process.EnableRaisingEvents = true;
                    sessionInfo.Process.Exited += new EventHandler(Process_Exited);
                    instances.Add(sessionInfo);
                }

                return true;
            }
        }

        void Process_Exited(object sender, EventArgs e)
        {
            // Each entry holds its own Process object from GetProcessById, so the match by
            // reference finds only the entry whose process raised the event.
            SessionInfo sessionInfo = instances.FirstOrDefault(x => x.Process == (Process)sender);
            if (sessionInfo != null)
            {
                logger.ClientFormat("Die Session mit PID {0} hat sich nicht ordentlich abgemeldet...", sessionInfo.ProcessId);
                RemoveInstance(sessionInfo);
            }
        }

        public void RemoveInstance(SessionInfo sessionInfo)
        {
            lock (instances)
            {
                // The exit check below runs even when `sessionInfo` was not in the list.
                instances.Remove(sessionInfo);
                logger.ClientFormat("Die Session mit PID {0} ist beendet...", sessionInfo.ProcessId);
                if (instances.Count == 0)
                {
                    logger.ClientFormat("Es sind keine Sessions mehr vorhanden, der Manager wird beendet...");
                    // The manager lives only as long as it has sessions, so removing the last one
                    // shuts the application down.
                    Application.Exit();
                }
                else
                {
                    logger.ClientFormat("Es sind aktuell {0} Sessions vorhanden.", instances.Count);
                }
            }
        }

        public SessionInfo[] GetAllInstances()
        {
            lock (instances)
            {
                logger.Debug("Die Liste der Sessions wurde angefordert...");

                // Hidden sessions are left out, and ToArray takes the snapshot while the lock is
                // held.
                return instances.Where(x => !x.Hidden).ToArray();
            }
        }

        public SessionInfo GetInstanceByPid(int pid)
        {
            lock (instances)
            {
                // The match ignores Hidden, so this can return a hidden entry; it returns null
                // when no session has the pid.
                return instances.FirstOrDefault(x => x.ProcessId == pid);
            }
        }

        /// <summary>
        /// Scales the image in originalPath with ResourceMultiSizeImage.ConvertImage and writes the
        /// result to newPath as PNG. Any failure is only logged, so the caller never learns that
        /// the conversion failed.
        /// </summary>
        public void ConvertIcon(string originalPath, string newPath, DateTime? timestamp, int width, int height, int originalWidth, int originalHeight)
        {
            try
            {
                logger.DebugFormat("Converting Image ({0}x{1}) '{2}'", width, height, originalPath);
                // FileMode.Create overwrites an existing target, and FileShare.Read lets other
                // readers keep the source open.
                using (Stream inputStream = new FileStream(originalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (Stream outputStream = new FileStream(newPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        Image img = ResourceMultiSizeImage.ConvertImage(Image.FromStream(inputStream), width, height, originalWidth, originalHeight, true);
                        img.Save(outputStream, ImageFormat.Png);
                    }

                // The creation time is set only after the using blocks have closed the output
                // file.
                if (timestamp.HasValue)
                {
                    FileInfo fi = new FileInfo(newPath);
                    fi.CreationTime = timestamp.Value;
                }
                logger.DebugFormat("Converted Image '{0}'", newPath);
            }
            catch (Exception ex)
            {
                logger.DebugFormatException(ex, "Converting Image Error '{0}'", originalPath);
            }
        }
    }
}
