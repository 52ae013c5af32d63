/*
 * Static helpers that connect the client process to its local environment. They parse the start
 * command line into a SessionData, gather and save login configurations, build the server menu,
 * launch commands and shell links, and manage per-user cache files. Most paths come from three
 * roots: an application-data folder, a temp folder with one subfolder per server, library and
 * user, and the executing assembly's folder. Icons and the menu file are fetched over HTTP with
 * If-Modified-Since, and UpdateResource hands icons to one background thread. One process passes
 * its session to another through RegisterInstance and the /AUTOLOGIN=<pid> option that
 * ExecuteCommand appends and ParseCommandLine resolves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;

using ELVAZO.ElvazoClient;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Helpers;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.Resources.LegacyResources;

using log4net;

using Microsoft.Win32;

using vbAccelerator.Components.Shell;

namespace ELVAZO.NetworkClient.Resources
{
    public static class ResourceProvider
    {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Root for all per-session cache folders, built as %TEMP%\&lt;C_PATH_DIASTEMPDIR&gt;. The
        /// C_ constants are declared further down, but they are compile-time constants, so they
        /// already hold their values when these static readonly fields are initialised.
        /// </summary>
        private static readonly string PATH_DIASTEMPDIR = Path.Combine(Environment.ExpandEnvironmentVariables("%TEMP%"), C_PATH_DIASTEMPDIR);
        private static readonly string PATH_DIASAPPDIR = Path.Combine(Environment.ExpandEnvironmentVariables("%APPDATA%"), C_PATH_DIASAPPDIR);
        /// <summary>
        /// Folder of the executing assembly, with a trailing backslash. ExecuteCommand can
        /// therefore put it in place of %INSTPATH% directly in front of a file name.
        /// </summary>
        private static readonly string PATH_DIASINSTDIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        private const string C_PATH_DIASTEMPDIR = "ELVAZO";
        private const string C_PATH_DIASAPPDIR = "ELVAZO Network Client .NET";

        /// <summary>
        /// File names are relative. The login-info file lives in the application-data folder; the
        /// char mask and policy files live in each session's temp folder.
        /// </summary>
        private const string C_FILE_LOGININFO = "logininfo.xml";
        private const string C_FILE_VALIDCHAR = "ValidCharMask.dat";
        private const string C_FILE_POLICY = "policy.dat";


        public static void SetupManager()
        {
            logger.Debug("Der Manager wird registriert...");
            Manager.RegisterServer();
        }

        public static void DestroyManager()
        {
            logger.Debug("Der Manager wird zerstört...");
            Manager.UnregisterServer();
        }



        /// <summary>
        /// Publishes this process's session through Client, keyed by process id. A child started
        /// with /AUTOLOGIN=&lt;pid&gt; later fetches it with Client.GetInstanceByPid. The session
        /// is marked hidden when any of its screens is a ScreenStructureMenu.
        /// </summary>
        public static void RegisterInstance(SessionData sessionData)
        {
            bool hidden = sessionData.Screens.Any(x => x is ScreenStructureMenu);

            SessionInfo sessionInfo = sessionData.GenerateSessionInfo();
            sessionInfo.Hidden = hidden;

            Process currentProcess = Process.GetCurrentProcess();
            sessionInfo.ProcessId = currentProcess.Id;

            Client.RegisterInstance(sessionInfo);
        }

        /// <summary>
        /// Turns the raw command line into a SessionData. First it may swap a launcher-file path
        /// for that file's first line. Then it scans for /LOGIN, /CONFIG=, /P= and /AUTOLOGIN=
        /// options and reads the fixed-column program block at the start. Any exception inside is
        /// rethrown as ParseCommandLineException with the line as it stood at the time of failure.
        /// </summary>
        public static SessionData ParseCommandLine(string commandLine)
        {
            try
            {
                SessionData result = new SessionData();

                int pos;
                string dateiName;
                string[] dateiInhalt;
                // The "> 0" test means the extension must appear after at least one character. The
                // match is case-sensitive here, while the .elvazopgm branch below lowercases the
                // line first.
                if (commandLine.IndexOf(".elvazo400") > 0)
                {
                    // The extension is 10 characters long, so pos points just past it. Everything
                    // before pos, with quotes stripped, is taken as the launcher file's path.
                    pos = commandLine.IndexOf(".elvazo400") + 10;
                    dateiName = commandLine.Substring(0, pos).Trim().Replace("\"", "");

                    logger.DebugFormat(".elvazo400 Datei gefunden: {0}", dateiName);

                    dateiInhalt = File.ReadAllLines(dateiName);

                    logger.DebugFormat(".elvazo400 Program: {0}", dateiInhalt[0]);
                    // The launcher file's first line replaces the path, and whatever followed the
                    // extension on the original line is kept. For example, a file whose first line
                    // is "PROGRAM001-300-" plus " /LOGIN" becomes "PROGRAM001-300- /LOGIN".
                    commandLine = dateiInhalt[0] + commandLine.Substring(pos);
                }
                else if (commandLine.ToLowerInvariant().IndexOf(".elvazopgm") > 0)
                {
                    // Case-insensitive twin of the branch above. pos again lands just past the
                    // 10-character extension and then skips one closing quote if there is one, so
                    // that quote is not carried into the rebuilt line.
                    pos = commandLine.ToLowerInvariant().IndexOf(".elvazopgm") + 10;

                    // Sometimes .elvazoPgm file. is wrapped in quotes, removing any trailing quote
                    if (commandLine.Length > pos && commandLine.Substring(pos, 1) == "\"")
                    {
                        pos++;
                    }

                    // The file name is cut at the extension itself, not at pos, and all quotes are
                    // removed. A path such as "C:\a b\x.elvazoPgm" is therefore read without its
                    // quotes.
                    dateiName = commandLine.Substring(0, commandLine.ToLowerInvariant().IndexOf(".elvazopgm") + 10).Trim().Replace("\"", "");

                    logger.DebugFormat(".elvazoPgm Datei gefunden: {0}", dateiName);

                    // File.ReadAllLines throws if the file is missing. The outer catch turns that
                    // into ParseCommandLineException.
                    dateiInhalt = File.ReadAllLines(dateiName);

                    logger.DebugFormat(".elvazoPgm Program: {0}", dateiInhalt[0]);
                    commandLine = dateiInhalt[0] + commandLine.Substring(pos);
                }
                else if (commandLine.IndexOf(".ncm") > 0)
                {
                    // A mask file path, ending at ".ncm" and with quotes removed, is read through
                    // MaskFileProvider. If the read gives null, an exception is thrown and then
                    // wrapped by the outer catch.
                    string mask = commandLine.Substring(0, commandLine.IndexOf(".ncm") + 4).Trim().Replace("\"", "");
                    MaskFile maskFile = MaskFileProvider.ReadNcm(mask);
                    if (maskFile == null)
                    {
                        throw new Exception(string.Format("Die angegebene Bildschirmmaskendatei kann nicht eingelesen werden. {0}", mask));
                    }

                    result.LoginNcm = maskFile;
                    // The whole command line is replaced with the mask's program name plus "-300".
                    // Any options written after the .ncm path are therefore not seen by the checks
                    // below.
                    commandLine = maskFile.ProgramName + "-300";
                }

                // Unlike /CONFIG= below, this test uses "> 0", so /LOGIN is only honoured when it
                // does not start the line.
                if (commandLine.IndexOf("/LOGIN", StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                    result.LoginAlwaysPrompt = true;
                }

                // Takes the value after "/CONFIG=" up to the next space, or to the end of the
                // line. For example, "PGM-300- /CONFIG=LIB@host /LOGIN" gives "LIB@host".
                if (commandLine.IndexOf("/CONFIG=", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    pos = commandLine.IndexOf("/CONFIG=", StringComparison.InvariantCultureIgnoreCase);
                    result.LoginConfig = commandLine.Substring(pos + 8);
                    int end = result.LoginConfig.IndexOf(' ');
                    if (end > -1)
                    {
                        result.LoginConfig = result.LoginConfig.Substring(0, end);
                    }
                }

                // Expects "/P=user-password-instance": the first '-' after the option ends the
                // user id and the next '-' ends the password. All three fields are taken only if
                // both dashes are found in that order.
                if (commandLine.IndexOf("/P=", StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                    pos = commandLine.IndexOf("/P=", StringComparison.InvariantCultureIgnoreCase);
                    int pos1 = commandLine.IndexOf("-", pos + 1);
                    int pos2 = commandLine.IndexOf("-", pos1 + 1);
                    // end is Length + 1, so the length below, end - pos2 - 2, equals Length - pos2
                    // - 1. The instance name therefore runs from just after the second dash to the
                    // end of the line.
                    int end = commandLine.Length + 1;

                    if (pos > 0 && pos1 > pos && pos2 > pos1)
                    {
                        result.LoginUserId = commandLine.Substring(pos + 3, pos1 - pos - 3);
                        result.LoginPassword = commandLine.Substring(pos1 + 1, pos2 - pos1 - 1);
                        string instanceName = commandLine.Substring(pos2 + 1, end - pos2 - 2);

                        // The instance name is used to load a client configuration from the VB6
                        // environment.
                        result.ConfigClient = VB6Environement.ReadConfiguration(instanceName);
                    }
                }

                // The value after "/AUTOLOGIN=" runs to the end of the line and is parsed as an
                // int. The option must be last: "... /AUTOLOGIN=4711 /LOGIN" would make
                // Convert.ToInt32 throw, and the outer catch would report a bad command line.
                if (commandLine.IndexOf("/AUTOLOGIN=", StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                    pos = commandLine.IndexOf("/AUTOLOGIN=", StringComparison.InvariantCultureIgnoreCase);
                    int key = Convert.ToInt32(commandLine.Substring(pos + 11));

                    // Copies the credentials, token and server features of the process registered
                    // under that id, so the child opens without a login prompt. LoginFirstSignon
                    // is cleared. If no process is found, only a debug line is logged and the
                    // normal login follows.
                    SessionInfo sessionInfo = Client.GetInstanceByPid(key);
                    if (sessionInfo != null)
                    {
                        result.ConfigClient = sessionInfo.ConfigClient;
                        result.LoginUserId = sessionInfo.LoginUserId;
                        result.LoginPassword = sessionInfo.LoginPassword;
                        result.SessionToken = sessionInfo.SessionToken;
                        result.LoginSingleSignOn = sessionInfo.LoginSingleSignOn;
                        result.ServerFeatures = sessionInfo.ServerFeatures;

                        result.LoginFirstSignon = false;
                    }
                    else
                    {
                        logger.DebugFormat("Die angegebene Sitzungsnummer wurde nicht gefunden, Der Anmeldebildschirm wird angezeigt. {0}", key);
                    }
                }

                // Fixed columns: characters 0–9 are the program name, column 10 must be '-',
                // columns 11–13 are the Fkt, Lsf and Res flags, and column 14 is '-' before an
                // optional index. Example: "PGZAGNMENU-300-" gives program PGZAGNMENU with flags
                // "3", "0" and "0".
                if (commandLine.Length > 10 && commandLine.Substring(10, 1) == "-")
                {
                    result.LoginProgram = commandLine.Substring(0, 10);
                    // The three one-character flags are read only when the line has at least 14
                    // characters. A shorter line keeps the program name but leaves the flags
                    // unset.
                    if (commandLine.Length >= 14)
                    {
                        result.LoginFkt = commandLine.Substring(11, 1);
                        result.LoginLsf = commandLine.Substring(12, 1);
                        result.LoginRes = commandLine.Substring(13, 1);
                    }

                    if (commandLine.Length > 15 && commandLine.Substring(14, 1) == "-")
                    {
                        // The line is padded with 28 spaces so that Substring(15, 28) never runs
                        // past the end. That 28-character window is then cut at its last '-'.
                        // Example: "PGM0000001-300-12- /CONFIG=LIB@host" gives the window "12-
                        // /CONFIG=LIB@host" plus padding, and LoginIdx becomes "12".
                        string loginIdx = (commandLine + new string(' ', 28)).Substring(15, 28);
                        int indexOf = loginIdx.LastIndexOf('-');
                        if (indexOf > -1)
                        {
                            loginIdx = loginIdx.Substring(0, indexOf);
                        }

                        result.LoginIdx = loginIdx;
                        logger.DebugFormat("Index gefunden: {0}", result.LoginIdx);

                        // Wenn DIASWEB eine Maske schickt, kann diese einen erweiterten Index haben
                        loginIdx = commandLine.Substring(15);
                        // The extended index uses the same rule on the whole rest of the line, not
                        // just 28 characters. It differs from LoginIdx only when a '-' or more
                        // index text lies beyond the window.
                        indexOf = loginIdx.LastIndexOf('-');
                        if (indexOf > -1)
                        {
                            loginIdx = loginIdx.Substring(0, indexOf);
                        }

                        result.ExtendedIndex = loginIdx;

                        if (result.ExtendedIndex != result.LoginIdx)
                        {
                            logger.DebugFormat("Extended Index gefunden: {0}", result.ExtendedIndex);
                        }
                    }
                }
                else
                {
                    logger.Debug("Es wurde kein Programm angegeben, das Menuprogram PGZAGNMENU wird eingesetzt...");
                    // With no program block, the menu program is used with flags 3/0/0.
                    result.LoginProgram = "PGZAGNMENU";
                    result.LoginFkt = "3";
                    result.LoginLsf = "0";
                    result.LoginRes = "0";

                    // A login prompt is forced only when no /CONFIG= value picked the target
                    // configuration.
                    if (string.IsNullOrEmpty(result.LoginConfig))
                    {
                        result.LoginAlwaysPrompt = true;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Every failure in parsing ends up here, including missing launcher files, bad
                // /AUTOLOGIN numbers and substring range errors. The command line in the message
                // is the possibly rewritten one.
                throw new ParseCommandLineException(
                    "Das Programm wurde aus einer ungültigen Umgebung gestartet." + Environment.NewLine +
                    "Die angegebene Befehlszeile lautet: " + Environment.NewLine + commandLine, ex);
            }
        }

        /// <summary>
        /// Builds a 20-character key from the user name and a hash of the machine name. Each is
        /// passed through PadExactRight(10) with spaces turned into '*', and the user part is
        /// upper-cased. A negative hash keeps its '-' sign in the key.
        /// </summary>
        public static string GetLicenseKey()
        {
            string user = Environment.UserName;
            user = user.PadExactRight(10).Replace(' ', '*').ToUpper();
            string key = Environment.MachineName.GetHashCode().ToString().PadExactRight(10).Replace(' ', '*');

            return user + key;
        }


        /// <summary>
        /// Builds the login choices in three layers. First come the configurations cached in the
        /// XML file. Next, VB6 configurations whose server address, library and port match no
        /// cached entry are added. Last come the active sessions reported by Client.
        /// </summary>
        public static LoginInformation AssembleLoginInformation()
        {
            logger.Debug("Die Logindaten werden zusammen gesucht...");

            LoginInformation result = new LoginInformation();


            // load cached login information (*.logininfo)
            string appDir = GetAppDir();
            string filename = Path.Combine(appDir, C_FILE_LOGININFO);
            try
            {
                logger.DebugFormat("Die Datei {0} wird geladen...", filename);
                if (File.Exists(filename))
                {
                    XmlSerializer loginInfoSerializer = new XmlSerializer(typeof(LoginInformation));
                    using (TextReader tr = new StreamReader(filename))
                    {
                        // XmlSerializer restores the cached configurations. Any read or parse
                        // error is only logged, and the method goes on with what it has.
                        result = loginInfoSerializer.Deserialize(tr) as LoginInformation;

                        // Entries stored with port 0 get the default port 310.
                        result.Configurations
                            .Where(x => x.Port == 0)
                            .ToList()
                            .ForEach(x => x.Port = 310);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugException(ex, "Fehler beim laden von " + filename);
            }

            // load vb6 config
            try
            {
                logger.Debug("Die VB6 Konfigurationen werden geladen...");

                // Errors while reading the VB6 configuration list are swallowed, so a broken
                // legacy store does not block login. Entries already added before the error stay
                // in the result.
                var vb6Configurations = VB6Environement.ReadConfigurationList();
                foreach (var vb6ConfigClient in vb6Configurations)
                {
                    if (!result.Configurations.Any(x => x.ServerAddress == vb6ConfigClient.ServerAddress && x.Library == vb6ConfigClient.Library && x.Port == vb6ConfigClient.Port))
                    {
                        result.Configurations.Add(vb6ConfigClient);
                    }
                }
            }
            catch
            {

            }



            // load active sessions
            logger.Debug("Die aktiven Sessions werden abgefragt...");

            // Unlike the two steps above, this call has no try block, so an exception from
            // Client.GetActiveSessions reaches the caller.
            result.ActiveSessions.AddRange(Client.GetActiveSessions());

            return result;
        }


        /// <summary>
        /// Removes duplicate configurations in place, then writes the whole LoginInformation as XML
        /// to the application-data file. Any exception is only logged, so a failed save is silent
        /// for the caller.
        /// </summary>
        public static void SaveLoginInformation(LoginInformation loginInformation)
        {
            string appDir = GetAppDir();

            string filename = Path.Combine(appDir, C_FILE_LOGININFO);

            try
            {
                // remove duplicates
                Dictionary<int, int> removeIndexes = new Dictionary<int, int>();
                // For each index i, only the first later index j with the same address, library
                // and port is recorded. ContainsKey stops further matches for that i. Example: [A,
                // A, A] records 0→1 and 1→2, and both duplicates are removed.
                int i = 0;
                foreach (ConfigClient x in loginInformation.Configurations)
                {
                    int j = 0;
                    foreach (ConfigClient y in loginInformation.Configurations)
                    {
                        if (j <= i)
                        {
                            j++;
                            continue;
                        }

                        if (x.ServerAddress == y.ServerAddress && x.Library == y.Library && x.Port == y.Port)
                        {
                            if (!removeIndexes.ContainsKey(i))
                            {
                                removeIndexes.Add(i, j);
                            }
                        }

                        j++;
                    }

                    i++;
                }


                // Indices are removed from highest to lowest, so each RemoveAt leaves the
                // positions still to be removed unchanged. The Count check skips an index that no
                // longer exists.
                foreach (var removeIndex in removeIndexes.OrderByDescending(x => x.Value))
                {
                    if (loginInformation.Configurations.Count > removeIndex.Value)
                    {
                        loginInformation.Configurations.RemoveAt(removeIndex.Value);
                    }
                }

                XmlSerializer loginInfoSerializer = new XmlSerializer(typeof(LoginInformation));
                using(TextWriter tw = new StreamWriter(filename))
                {
                    loginInfoSerializer.Serialize(tw, loginInformation);
                }
            }
            catch (Exception ex)
            {
                logger.DebugException(ex, "Fehler beim speichern von " + filename);
            }
        }


        public static string GetMenufileUrl(SessionData sessionData)
        {
            string menufileUrl = "http://" + sessionData.ConfigClient.ServerAddress + "/menufile";
            if (sessionData.SessionVersionElvazo >= 4.10M)
            {
                menufileUrl += string.Format("?lib={0}&usr={1}",
                    sessionData.SessionLibrary,
                    sessionData.LoginUserId);
            }

            return menufileUrl;
        }


        /// <summary>
        /// Fetches the menu file synchronously and parses it into a tree of groups and items. Each
        /// icon it meets is queued for background download. The file is read from the session cache
        /// when the server sends no content, which covers both 304 and failure. At the end, empty
        /// groups are removed and the recent and favourite folders are added.
        /// </summary>
        public static Menufile GetMenuFile(SessionData sessionData, string menufileUrl)
        {
            logger.Debug("Menudateiversion ermitteln...");

            Resource resource = Resource.GetResoure(
                "menufile.dat", GetSessionTempDir(sessionData));
            resource.Origin = menufileUrl;

            logger.Client("Die Menudatei wird geladen...");

            // LoadResource returns null both for "not modified" and for a failed request. In both
            // cases the copy cached under "menufile.dat" in the session temp folder is used.
            byte[] menufileResource = LoadResource(resource);
            Stream menufileStream = menufileResource != null ? new MemoryStream(menufileResource) : LoadStreamFromCache(sessionData, resource.Name);

            logger.Debug("Die Menudatei wird geparst...");
            menufileStream.Position = 0;

            // Encoding.Default is the system ANSI code page on .NET Framework, so umlauts in
            // descriptions are read as the server's single-byte text.
            using (StreamReader sr = new StreamReader(menufileStream, Encoding.Default))
            {
                Menufile menu = new Menufile();
                menu.Icon = ResourceIcon.GetResoure("ELVAZO-iS.ico");
                UpdateResource(sessionData, menu.Icon);

                // Three cursors track where the next SUB, DIV and ITM line goes. All start at the
                // root, so a SUB, DIV or ITM line that comes before any MNU lands directly under
                // the menu.
                MenufileGroup mainGroup = menu;
                MenufileGroup subGroup = menu;
                MenufileGroup divisionGroup = menu;


                // The first line is always treated as the version line, whatever it contains.
                string menuFileVersionLine = sr.ReadLine();
                menu.Version = MenufileVersion.Parse(menuFileVersionLine);

                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    string[] parts = line.Split(';');

                    if (parts.Length > 1)
                    {
                        switch (parts[0])
                        {
                            // A new top-level group resets all three cursors. Following SUB, DIV
                            // and ITM lines nest under it.
                            case "MNU":
                                MenufileGroup group = parseMenuFileGroup(sessionData, parts);
                                menu.Entries.Add(group);
                                mainGroup = group;
                                subGroup = group;
                                divisionGroup = group;
                                break;
                            // Example sequence: "MNU;Sales", then "SUB;Orders", then
                            // "ITM;New;1;PGM0000001;300" puts the item inside Orders, which sits
                            // inside Sales.
                            case "SUB":
                                MenufileGroup subMenu = parseMenuFileGroup(sessionData, parts);
                                mainGroup.Entries.Add(subMenu);
                                subGroup = subMenu;
                                divisionGroup = subMenu;
                                break;
                            // A division is added under the current sub-group and only moves the
                            // item cursor. A following SUB still attaches to the last MNU.
                            case "DIV":
                                MenufileGroup divGroup = parseMenuFileGroup(sessionData, parts);
                                subGroup.Entries.Add(divGroup);
                                divisionGroup = divGroup;
                                break;
                            // Fields are 1 description, 2 icon number (invariant culture), 3
                            // program, 4 mode and an optional 5th index. The item icon is named
                            // "<program>.ico". Lines with only two fields are skipped.
                            case "ITM":
                                if (parts.Length > 2)
                                {
                                    MenufileItem item = new MenufileItem
                                    {
                                        Beschreibung = parts[1],
                                        IconNummer = Convert.ToInt32(parts[2], System.Globalization.NumberFormatInfo.InvariantInfo),
                                        Program = parts[3],
                                        ProgramMode = parts[4],
                                        Icon = ResourceIcon.GetResoure(parts[3] + ".ico")
                                    };
                                    UpdateResource(sessionData, item.Icon);

                                    if (parts.Length > 5)
                                    {
                                        item.Ubidx = parts[5];
                                    }

                                    divisionGroup.Entries.Add(item);
                                }
                                break;
                        }
                    }
                }

                // Empty groups are removed before the special folders are inserted, so those
                // folders are kept even when they are empty.
                CleanUpEmptyMenuEntries(menu);

                // legacy icon menu addresses are stored in the vb6 ini
                if (!sessionData.IsFeatureSupported(ServerFeature.MenufileRecentAndFavorites))
                {
                    // When the server lacks the recents-and-favorites feature, recent menu entries
                    // are read from the VB6 store and matched against this menu.
                    sessionData.ConfigClient.PresentationConfig.MenuRecents = VB6Environement.ReadMenuRecentItems(menu);
                }

                MenufileGroupRecent recentFolder = new MenufileGroupRecent();
                recentFolder.IconOpen = ResourceIcon.GetResoure("Mnu-bookmark-open.ico");
                recentFolder.IconClosed = ResourceIcon.GetResoure("Mnu-bookmark-closed.ico");
                UpdateResource(sessionData, recentFolder.IconOpen);
                UpdateResource(sessionData, recentFolder.IconClosed);
                // The recent folder is inserted at position 0. On 4.10+ servers the favourites
                // folder is then inserted at 0 in front of it, so the final order is favourites,
                // recents, then the parsed groups.
                menu.Entries.Insert(0, recentFolder);

                if (sessionData.SessionVersionElvazo >= 4.10M)
                {
                    MenufileGroupFavoriten favoritenFolder = new MenufileGroupFavoriten();
                    favoritenFolder.IconOpen = ResourceIcon.GetResoure("Mnu-favorite-open.ico");
                    favoritenFolder.IconClosed = ResourceIcon.GetResoure("Mnu-favorite-closed.ico");
                    UpdateResource(sessionData, favoritenFolder.IconOpen);
                    UpdateResource(sessionData, favoritenFolder.IconClosed);
                    menu.Entries.Insert(0, favoritenFolder);
                }

                return menu;
            }
        }

        /// <summary>
        /// Turns an MNU, SUB or DIV line into a group. Field 2, if present, is the icon number.
        /// Field 3, if present, is the base name for the "-open.ico" and "-closed.ico" icons, which
        /// are queued for download.
        /// </summary>
        private static MenufileGroup parseMenuFileGroup(SessionData sessionData, string[] parts)
        {
            MenufileGroup result = new MenufileGroup();
            result.Beschreibung = parts[1];

            if (parts.Length > 2)
            {
                result.IconNummer = Convert.ToInt32(parts[2], System.Globalization.NumberFormatInfo.InvariantInfo);
                if (parts.Length > 3)
                {
                    result.IconOpen = ResourceIcon.GetResoure(parts[3] + "-open.ico");
                    result.IconClosed = ResourceIcon.GetResoure(parts[3] + "-closed.ico");

                    UpdateResource(sessionData, result.IconOpen);
                    UpdateResource(sessionData, result.IconClosed);
                }
            }

            return result;
        }

        /// <summary>
        /// Gruppen löschen die keine Inhalte haben...
        /// </summary>
        /// <param name="menuFileGroup"></param>
        private static void CleanUpEmptyMenuEntries(MenufileGroup menuFileGroup)
        {
            // Depth-first: children are cleaned before their parent is checked. A group that holds
            // only empty groups therefore becomes empty itself and is removed one level up.
            foreach (var entry in menuFileGroup.Entries)
            {
                MenufileGroup group = entry as MenufileGroup;
                if (group != null)
                {
                    CleanUpEmptyMenuEntries(group);
                }
            }
            // The type test comes first, so only groups are judged by their entry count; items are
            // never removed. The group passed in at the top is never removed itself.
            menuFileGroup.Entries.RemoveAll(x => x is MenufileGroup && x.Entries.Count == 0);
        }






        /// <summary>
        /// Returns null when the server provides the VB6RegistrySettings feature. Otherwise it
        /// reads the configuration by the client configuration's name from the VB6 store, and falls
        /// back to a new default ConfigPresentation on any error.
        /// </summary>
        public static ConfigPresentation VB6ReadPresentationConfiguration(SessionData sessionData)
        {
            ConfigPresentation result = null;

            if (!sessionData.IsFeatureSupported(ServerFeature.VB6RegistrySettings))
            {
                try
                {
                    result = VB6Environement.ReadPresentationConfiguration(sessionData.ConfigClient.Name);
                }
                catch (Exception ex)
                {
                    logger.DebugException(ex, "Keine oder ungültige Maskendarstellungskonfiguration für aktuelle Session");
                    result = new ConfigPresentation();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes to the VB6 store only when the configuration or its legacy part reports a change.
        /// </summary>
        public static void VB6WritePresentationConfig(SessionData sessionData, ConfigPresentation presentationConfig)
        {
            if (presentationConfig.HasModified() ||
                presentationConfig.LegacyPresentationConfiguration.HasModified())
            {
                VB6Environement.WritePresentationConfig(sessionData, presentationConfig, sessionData.ConfigClient.Name);
            }
        }


        /// <summary>
        /// Same feature rule as above, but on a read error this returns null instead of a default
        /// object, so callers must handle null both ways.
        /// </summary>
        public static ConfigPresentationMask VB6ReadMaskPresentationConfig(SessionData sessionData)
        {
            ConfigPresentationMask result = null;

            if (!sessionData.IsFeatureSupported(ServerFeature.VB6RegistrySettings))
            {
                try
                {
                    result = VB6Environement.ReadMaskPresentationConfig(sessionData);
                }
                catch (Exception ex)
                {
                    logger.DebugException(ex, "Keine oder ungültige Maskendarstellungskonfiguration für aktuellen Bildschirm");
                }
            }

            return result;
        }



        /// <summary>
        /// Writes only when the mask configuration or its legacy part reports a change.
        /// </summary>
        public static void VB6WriteMaskPresentationConfig(SessionData sessionData, ConfigPresentationMask maskPresentationConfig)
        {
            if (maskPresentationConfig.HasModified() ||
                maskPresentationConfig.LegacyPresentationConfiguration.HasModified())
            {
                VB6Environement.WriteMaskPresentationConfig(sessionData, maskPresentationConfig);
            }
        }

        /// <summary>
        /// Menu-screen counterpart of the mask read. It returns null when the feature is present or
        /// the read fails.
        /// </summary>
        public static ConfigPresentationMask VB6ReadMenuMaskPresentationConfig(SessionData sessionData)
        {
            ConfigPresentationMask result = null;

            if (!sessionData.IsFeatureSupported(ServerFeature.VB6RegistrySettings))
            {
                try
                {
                    result = VB6Environement.ReadMenuMaskPresentationConfig(sessionData);
                }
                catch (Exception ex)
                {
                    logger.DebugException(ex, "Keine oder ungültige Menudarstellungskonfigurationen");
                }
            }

            return result;
        }





        /// <summary>
        /// The menu mask configuration is written only when it has changed. The recent menu items
        /// are written on every call.
        /// </summary>
        public static void VB6WriteMenuMaskPresentationConfig(SessionData sessionData, ConfigPresentationMask menuMaskPresentationConfig)
        {
            if (menuMaskPresentationConfig.HasModified() ||
                menuMaskPresentationConfig.LegacyPresentationConfiguration.HasModified())
            {
                VB6Environement.WriteMenuMaskPresentationConfig(sessionData, menuMaskPresentationConfig);
            }

            VB6Environement.WriteMenuRecentItems(sessionData.ConfigClient.PresentationConfig.MenuRecents);
        }

        public static void VB6WriteOSPConfig(SessionData sessionData)
        {
            VB6Environement.WriteOSPConfig(sessionData.ConfigClient);
        }




        /// <summary>
        /// Expands the host name, the session temp folder (with a trailing backslash) and the
        /// system temp path in a string. GetSessionTempDir creates the session folder as a side
        /// effect.
        /// </summary>
        public static string ReplaceVariables(SessionData sessionData, string sourceString)
        {
            return sourceString
                .Replace("%HOSTNAME%", sessionData.ConfigClient.ServerAddress)
                .Replace("%DIASTEMP%", GetSessionTempDir(sessionData) + "\\")
                .Replace("%TEMP%", Path.GetTempPath());
        }


        /// <summary>
        /// Runs a command string chosen by its case-insensitive prefix. START and PRINT use those
        /// shell verbs on the rest of the string. SETTINGS shows the file properties dialog and
        /// starts no process. DIASPGM starts this program again with the session handed over.
        /// CONSOLE throws. Anything else is split into an executable and its arguments, with
        /// placeholders expanded.
        /// </summary>
        public static void ExecuteCommand(SessionData sessionData, string command)
        {
            bool executeCommand = true;

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = true;

            // Substring(6) removes the 6 characters of "START " or "PRINT ", so the rest is the
            // file or folder to open.
            if (command.ToUpper().StartsWith("START "))
            {
                startInfo.Verb = "open";
                startInfo.FileName = command.Substring(6);
            }
            else if (command.ToUpper().StartsWith("PRINT "))
            {
                startInfo.Verb = "print";
                startInfo.FileName = command.Substring(6);
            }
            else if (command.ToUpper().StartsWith("SETTINGS "))
            {
                // No process is started for SETTINGS, so the Process.Start block below is skipped.
                executeCommand = false;
                string filePath = command.Substring(9);
                ShellExecute.ShowFilePropertyDlg(filePath);
            }
            else if (command.ToUpper().StartsWith("DIASPGM "))
            {
                //
                // Es handelt sich um ein neues Fenster
                //

                if (sessionData.LoginSingleSignOn)
                {
                    // For single sign-on, a fresh token is requested first. If it differs from the
                    // stored one, the session is registered again so the child's /AUTOLOGIN lookup
                    // gets the current token.
                    GetTokenResult result = SecurityTokenServiceProvider.GenerateSessionToken(sessionData);
                    if (result.Success && result.Token != sessionData.SessionToken)
                    {
                        logger.Debug("Das Token ist abgelaufen und wird aktualisiert...");
                        sessionData.SessionToken = result.Token;
                        RegisterInstance(sessionData);
                    }
                }

                startInfo.Verb = "open";
                // Starts the entry assembly again. The text after "DIASPGM " becomes the new
                // command line, with /AUTOLOGIN=<this pid> added last, which is the position
                // ParseCommandLine requires.
                startInfo.FileName = Assembly.GetEntryAssembly().CodeBase;
                startInfo.Arguments = command.Substring(8) +
                    " /AUTOLOGIN=" + Process.GetCurrentProcess().Id;


            }
            else if (command.ToUpper().StartsWith("CONSOLE "))
            {
                throw new NotSupportedException("CONSOLE wird nicht mehr unterstützt");
            }
            else
            {
                // The executable ends at the first space outside double quotes. Quotes toggle the
                // state but stay in the name. Example: "\"C:\\Program Files\\x.exe\" /a" gives the
                // name "\"C:\\Program Files\\x.exe\"" and the arguments "/a".
                string commandFileName = command;
                string commandFileArguments = "";
                bool quotes = false;
                for (int i = 0; i < command.Length; i++)
                {
                    if (command[i] == '"')
                    {
                        quotes = !quotes;
                        continue;
                    }

                    if (command[i] == ' ' && !quotes)
                    {
                        commandFileName = command.Substring(0, i);
                        if (command.Length > i + 1)
                        {
                            commandFileArguments = command.Substring(i + 1);
                        }
                        break;
                    }
                }

                // "%INSTPATH%OSP" is replaced before the general "%INSTPATH%" so the longer token
                // is not first broken up by the shorter one. GetOSPInstallPath throws when the
                // pack cannot be found.
                if (commandFileName.Contains("%INSTPATH%OSP"))
                {
                    commandFileName = commandFileName.Replace("%INSTPATH%OSP", GetOSPInstallPath());
                }

                commandFileName = commandFileName.Replace("%INSTPATH%", PATH_DIASINSTDIR);

                if (commandFileName.Contains("%OFFICEPATH%"))
                {
                    commandFileName = commandFileName.Replace("%OFFICEPATH%", OfficeHelper.GetOfficePath());
                }

                // For the mail program, the login user id and password are added as extra
                // arguments.
                if (commandFileName.Contains("ElvazoMail.exe"))
                {
                    commandFileArguments += " " + sessionData.LoginUserId + " " + sessionData.LoginPassword;
                }

                startInfo.FileName = commandFileName;
                startInfo.Arguments = commandFileArguments;
            }


            if (executeCommand)
            {
                try
                {
                    Process.Start(startInfo);
                }
                catch (Win32Exception ex)
                {
                    // Native error 1155 is the Windows code for a file with no associated
                    // application. For the open and print verbs, the shell's "Open with" dialog is
                    // shown instead. For other commands, that error is swallowed without any
                    // action.
                    if (ex.NativeErrorCode == 1155)
                    {
                        if (startInfo.Verb == "open" || startInfo.Verb == "print")
                        {
                            Process.Start("rundll32.exe", "shell32.dll, OpenAs_RunDLL " + startInfo.FileName);
                        }
                    }
                    else
                    {
                        // All other Win32 start errors reach the caller unchanged.
                        throw;
                    }
                }
            }
        }






        // Local system cache //
        // * app config
        // * base

        private static string GetAppDir()
        {
            // Path.Combine with a single argument returns it as is. The application-data folder is
            // created on first use.
            string result = Path.Combine(PATH_DIASAPPDIR);
            if (!Directory.Exists(result))
            {
                Directory.CreateDirectory(result);
            }

            return result;
        }



        // User cache //
        // * screen parts

        public static string GetSessionTempDir(SessionData sessionData)
        {
            // All per-session cache files live in %TEMP%\<root>\<server>_<library>_<user>. For
            // example, server "host", library "LIB" and user "USR" give "host_LIB_USR".
            return GetSessionTempDir(sessionData.ConfigClient.ServerAddress, sessionData.ConfigClient.Library, sessionData.LoginUserId);
        }

        /// <summary>
        /// Creates the folder when it is missing, so every caller can write into the returned path
        /// right away.
        /// </summary>
        private static string GetSessionTempDir(string serverAdress, string library, string userid)
        {
            string result = Path.Combine(PATH_DIASTEMPDIR,
                serverAdress + "_" + library + "_" + userid);

            if (!Directory.Exists(result))
            {
                Directory.CreateDirectory(result);
            }

            return result;
        }



        // Session - Verzeichnis //

        public static string CreateTempWorkingDir(SessionData sessionData, DateTime now)
        {
            // The folder name combines the given time as a Windows file time with the process id.
            // Two processes or two different times therefore get separate working folders under
            // the session temp folder.
            string dirname = "work_" + now.ToFileTime() + "_" + Process.GetCurrentProcess().Id;
            string result = Path.Combine(GetSessionTempDir(sessionData), dirname);
            Directory.CreateDirectory(result);

            return result;
        }



        // Resource file paths //

        public static string CleanUpFileName(string filename)
        {
            // Forward slashes become backslashes, then each pair of backslashes becomes one.
            // Example: "a//b" becomes "a\\\\b" and then "a\\b". A leading double backslash is
            // collapsed as well.
            filename = filename.Replace('/', '\\');
            filename = filename.Replace("\\\\", "\\");

            return filename;
        }


        /// <summary>
        /// Returns an open read stream on the cached file, or null if it is not cached. The caller
        /// owns the stream and must dispose it.
        /// </summary>
        public static Stream LoadStreamFromCache(SessionData sessionData, string name)
        {
            return LoadStreamFromCache(
                GetSessionTempDir(sessionData), name);
        }

        private static Stream LoadStreamFromCache(string tempDir, string name)
        {
            string path = GetTempFilePath(tempDir, name);

            if (File.Exists(path))
            {
                // FileShare.Read lets other readers open the same cached file at the same time,
                // but not writers.
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            return null;
        }

        /// <summary>
        /// Despite its name, this returns the cached file's creation time, not its last write time,
        /// or null if the file is absent.
        /// </summary>
        internal static DateTime? LoadModifiedTimeFromCacheFile(string tempDir, string name)
        {
            string path = GetTempFilePath(tempDir, name);

            if (File.Exists(path))
            {
                FileInfo fi = new FileInfo(path);
                return fi.CreationTime;
            }

            return null;
        }


        /// <summary>
        /// creates or overwrites the stream to the resource file
        /// </summary>
        /// <param name="sessionData"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static Stream SaveStreamToCache(SessionData sessionData, string name)
        {
            return SaveStreamToCache(
                GetSessionTempDir(sessionData), name);
        }

        /// <summary>
        /// Creates any missing subfolders for names such as "\\icons\\a.ico". FileMode.Create
        /// truncates an existing file, and FileShare.None blocks other access until the caller
        /// disposes the stream.
        /// </summary>
        public static Stream SaveStreamToCache(string tempDir, string name)
        {
            string path = GetTempFilePath(tempDir, name);

            string directoryName = Path.GetDirectoryName(path);

            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }



        /// <summary>
        /// Reads exactly 256 booleans, one byte each and one per byte value, from the session
        /// cache. A missing file, a short file or any read error all surface as
        /// NotInCacheException, so callers can treat them all as "not cached".
        /// </summary>
        public static bool[] LoadInvalidCharSetMask(SessionData sessionData)
        {
            string maskFile = Path.Combine(GetSessionTempDir(sessionData), C_FILE_VALIDCHAR);
            if (File.Exists(maskFile))
            {
                bool[] result = new bool[256];
                try
                {
                    using (BinaryReader br = new BinaryReader(new FileStream(maskFile, FileMode.Open, FileAccess.Read)))
                    {
                        for (int i = 0; i < 256; i++)
                        {
                            result[i] = br.ReadBoolean();
                        }
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    throw new NotInCacheException("Cachefehler.", ex);
                }
            }


            throw new NotInCacheException("Die ungültigen Zeichen konnten nicht geladen werden (ValidCharMask.dat).");
        }

        /// <summary>
        /// Writes one byte per array element with no length check. Only files with at least 256
        /// entries load back without an error.
        /// </summary>
        public static void SaveInvalidCharSetMask(SessionData sessionData, bool[] invalidCharSetMask)
        {
            string maskFile = Path.Combine(GetSessionTempDir(sessionData), C_FILE_VALIDCHAR);
            using (BinaryWriter bw = new BinaryWriter(new FileStream(maskFile, FileMode.Create, FileAccess.Write)))
            {
                foreach (bool b in invalidCharSetMask)
                {
                    bw.Write(b);
                }
            }
        }


        private static string GetPolicyFileName(SessionData sessionData)
        {
            return Path.Combine(GetSessionTempDir(sessionData), C_FILE_POLICY);
        }

        /// <summary>
        /// Returns the cached policy lines, or an empty array if there is no file. The text is
        /// split on Environment.NewLine with empty entries kept.
        /// </summary>
        public static string[] ReadPolicy(SessionData sessionData)
        {
            if (File.Exists(GetPolicyFileName(sessionData)))
            {
                using (StreamReader sr = new StreamReader(GetPolicyFileName(sessionData)))
                {
                    string policyLines = sr.ReadToEnd();
                    return policyLines.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                }
            }
            else
            {
                return new string[] { };
            }
        }

        /// <summary>
        /// WriteLine ends each line with a newline, so reading the file back with ReadPolicy yields
        /// one extra trailing empty entry. Example: ["a", "b"] is read back as ["a", "b", ""].
        /// </summary>
        public static void WritePolicy(SessionData sessionData, string[] policy)
        {
            using (StreamWriter sw = new StreamWriter(GetPolicyFileName(sessionData), false))
            {
                foreach (string line in policy)
                {
                    sw.WriteLine(line);
                }
            }
        }



        internal static string GetTempFilePath(string tempDir, string file)
        {
            // One leading backslash is removed because Path.Combine treats a second argument that
            // starts with '\\' as rooted and would drop tempDir. "\\icons\\a.ico" thus becomes
            // "<tempDir>\\icons\\a.ico".
            if (file.StartsWith("\\"))
            {
                return Path.Combine(tempDir, file.Substring(1));
            }
            else
            {
                return Path.Combine(tempDir, file);
            }
        }

        /// <summary>
        /// Reads the whole file into a buffer sized to its length in a single Read call.
        /// </summary>
        public static byte[] LoadLocalFile(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                byte[] result = new byte[fs.Length];
                fs.Read(result, 0, (int)fs.Length);

                return result;
            }
        }

        /// <summary>
        /// The caller owns the returned stream.
        /// </summary>
        public static Stream LoadLocalFileStream(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read);
        }



        /// <summary>
        /// Creates a Shell Link in a temporary folder to allow file opening with the default application.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fileName"></param>
        public static void CreateMultimediaShellLink(SessionData session, string fileName)
        {
            // The session's "Multimedia" folder is emptied only once per session, as tracked by
            // the session flag. Later calls add links next to the earlier ones.
            string path = Path.Combine(GetSessionTempDir(session), "Multimedia");

            if (!session.IsMultimediaFolderCleared)
            {
                // remove all files
                DirectoryInfo di = new DirectoryInfo(path);
                if (di.Exists)
                {
                    foreach (FileInfo afi in di.GetFiles())
                    {
                        afi.Delete();
                    }
                    foreach (DirectoryInfo adir in di.GetDirectories())
                    {
                        adir.Delete(true);
                    }
                }
                session.IsMultimediaFolderCleared = true;
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Opens the folder in the shell before the link is saved, so the link appears in that
            // window after it is written.
            ExecuteCommand(session, "START " + path);

            ShellLink sl = new ShellLink();
            // The link is named after the target file plus ".lnk". A second file with the same
            // name replaces the earlier link.
            sl.ShortCutFile = Path.Combine(path, Path.GetFileName(fileName)) + ".lnk";
            sl.Target = fileName;
            sl.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;

            sl.Save();
        }

        /// <summary>
        /// Creates a launcher file in the application-data folder plus a desktop-style shortcut in
        /// the session temp folder that points to it. Opening the launcher goes through the
        /// .elvazoPgm branch of ParseCommandLine. The shortcut's path is returned.
        /// </summary>
        public static string CreateShellLinkFromMenufileItemInTemp(SessionData session, MenufileItem item)
        {
            string server = session.SessionLibrary + "@" + session.ConfigClient.ServerAddress;
            string temp = GetSessionTempDir(session);
            string appdir = GetAppDir();

            // The command keeps the fixed columns ParseCommandLine expects. Example: program
            // "PGM0000001", mode "300" and index "12" give "PGM0000001-300-12-".
            string instanceName = item.Program + "-" + item.ProgramMode + "-" + item.Ubidx + "-";
            string discretifier = Path.Combine(appdir, instanceName + "_" + server);

            // The launcher file name adds "_<library>@<server>", so the same item on different
            // servers or libraries gets separate files.
            string discreteCommand = discretifier + ".elvazoPgm";
            
            //remove any special char that reside on the users desktop
            string discreteDesc = item.Beschreibung;
            // Drops every character that is invalid in a file name, keeping order and repeated
            // characters, because the description becomes part of the shortcut's file name.
            discreteDesc = new string(discreteDesc.Where(x => !Path.GetInvalidFileNameChars().Contains(x)).ToArray());

            string discreteLinkFile = Path.Combine(temp, discreteDesc + " - " + session.SessionLibrary + " auf " + session.ConfigClient.ServerAddress + ".lnk");
            // The launcher contains one line, the instance name followed by
            // "/CONFIG=<library>@<server>". ParseCommandLine takes that first line as the program
            // block and the /CONFIG value. An existing file is overwritten.
            File.WriteAllText(discreteCommand, instanceName + " /CONFIG=" + server);

            // The AppUserModelID joins server, library and user, which lets the Windows shell
            // group windows and shortcuts of one session together.
            ShellLink sl = new ShellLink()
            {
                ShortCutFile = discreteLinkFile,
                Description = item.Beschreibung,
                Target = discreteCommand,
                DisplayMode = ShellLink.LinkDisplayMode.edmNormal,
                AppUserModelID = "ELVAZO." + session.ConfigClient.ServerAddress + "_" + session.ConfigClient.Library + "_" + session.LoginUserId
            };

            if (item.Icon != null)
            {
                // The cached icon is copied into the application-data folder and the shortcut
                // points at that copy. If the icon was never downloaded, the shortcut keeps its
                // default icon.
                var itemIconFile = Path.Combine(temp, item.Icon.Name);

                var discreteIconFile = Path.Combine(appdir, item.Icon.Name);
                if (File.Exists(itemIconFile))
                {
                    File.Copy(itemIconFile, discreteIconFile, true);

                    sl.IconPath = discreteIconFile;
                }
            }

            sl.Save();

            return discreteLinkFile;
        }

        /// <summary>
        /// Builds a shortcut that starts the client executable from the install folder on the menu
        /// program, with /CONFIG set to this session's library and server. It returns the shortcut
        /// path.
        /// </summary>
        public static string CreateSsoShellLink(SessionData session, string description)
        {
            string server = session.SessionLibrary + "@" + session.ConfigClient.ServerAddress;

            string config = "/CONFIG=" + server;
            string temp = GetSessionTempDir(session);
            string appdir = GetAppDir();
            string instanceName = "PGZAGNMENU-300-";
            // discretifier is already a full path in the application-data folder.
            string discretifier = Path.Combine(appdir, server + "_" + instanceName);
            string elvazo32clientfile = Path.Combine(PATH_DIASINSTDIR, "ElvazoClient.exe");

            // Because discretifier is rooted, Path.Combine returns it unchanged, so the shortcut
            // is written into the application-data folder as
            // "<library>@<server>_PGZAGNMENU-300-.lnk".
            string discreteLinkFile = Path.Combine(temp, discretifier + ".lnk");
            
            ShellLink sl = new ShellLink()
            {
                ShortCutFile = discreteLinkFile,
                Description = description,
                Target = elvazo32clientfile,
                Arguments = instanceName + " " + config,
                DisplayMode = ShellLink.LinkDisplayMode.edmNormal,
                AppUserModelID = "ELVAZO." + session.ConfigClient.ServerAddress + "_" + session.ConfigClient.Library + "_" + session.LoginUserId
            };

            string discreteIconFile = discretifier + ".ico";

            // The icon is chosen in order. First comes the last screen's custom icon if its file
            // exists. On servers before 4.10, next is the cached menu icon from the session temp
            // folder. On 4.10+ servers, the executable's own icon is used.
            ScreenStructure customSizedScreen = session.Screens.Last();
            if (customSizedScreen != null && customSizedScreen.CustomIcon != null && customSizedScreen.CustomIcon.Exists)
            {
                File.Copy(customSizedScreen.CustomIcon.FullPath, discreteIconFile, true);
                sl.IconPath = discreteIconFile;
            }
            else if (session.SessionVersionElvazo < 4.10M)
            {
                var elvazo32iconfile = Path.Combine(temp, "ELVAZO-iS.ico");
                if (File.Exists(elvazo32iconfile))
                {
                    File.Copy(elvazo32iconfile, discreteIconFile, true);
                    sl.IconPath = discreteIconFile;
                }
            }
            else
            {
                sl.IconPath = Path.Combine(PATH_DIASINSTDIR, "ElvazoClient.exe");
            }

            
            sl.Save();

            return discreteLinkFile;
        }

        /// <summary>
        /// Servers at 4.10 or later serve files through GetFile with the data library and file
        /// name; older ones serve a fixed Icons path. The name is URL-encoded in the system ANSI
        /// code page and its case is left as is.
        /// </summary>
        public static string GetWebUrl(SessionData sessionData, Resource resource)
        {
            // die UrlEncode anweisung wegen der Umlaute benötigt, dafür kein ToLower mehr!
            if (sessionData.SessionVersionElvazo >= 4.10M)
            {
                return "http://" + sessionData.ConfigClient.ServerAddress + "/GetFile?datlib="
                    + sessionData.ConfigClient.Library
                    + "&file=" + HttpUtility.UrlEncode(resource.Name, Encoding.Default);
            }
            else
            {
                return "http://" + sessionData.ConfigClient.ServerAddress + "/Icons/"
                    + HttpUtility.UrlEncode(resource.Name, Encoding.Default);
            }
        }



        /// <summary>
        /// Queues a resource for background download, but only if it has a name and is not already
        /// waiting in the queue. On 4.10+ servers it is queued every time; on older servers only
        /// until one download has succeeded in this session.
        /// </summary>
        public static void UpdateResource(SessionData sessionData, Resource resource)
        {
            if (!string.IsNullOrEmpty(resource.Name))
            {
                if (!lLoadingResources.Contains(resource))
                {
                    if (sessionData.SessionVersionElvazo >= 4.10M || !resource.HasBeenUpdatedInThisSession)
                    {
                        // TempPath and Origin must be set before LoadInfo and before the worker
                        // reads them. Origin is filled only when empty, so a preset URL such as
                        // the menu file's is kept.
                        resource.TempPath = GetSessionTempDir(sessionData);

                        //workaround for menufile
                        if (string.IsNullOrEmpty(resource.Origin))
                        {
                            resource.Origin = GetWebUrl(sessionData, resource);
                        }

                        resource.LoadInfo();

                        resource.Status = AsyncResourceStatus.Queued;

                        // Enqueueing and the thread check share the worker's lock. Either the
                        // worker is still running and will see the new entry, or it has cleared
                        // its field and a new thread is started here.
                        lock (lLoadingResources)
                        {
                            lLoadingResources.Enqueue(resource);

                            if (tLoadingResources == null)
                            {
                                tLoadingResources = new Thread(LoadResources);
                                // A background thread does not keep the process alive when the
                                // last foreground thread ends.
                                tLoadingResources.Name = "AsyncResourceLoader";
                                tLoadingResources.IsBackground = true;
                                tLoadingResources.Start();
                            }
                        }
                    }
                    else
                    {
                        logger.DebugFormat("Die Ressource wurde in dieses Session bereits geladen. {0}", resource.Name);
                    }
                }
                else
                {
                    logger.DebugFormat("Eine Ladeanforderung für diese Ressource ist bereits hängig. {0}", resource.Name);
                }
            }
        }
        /// <summary>
        /// Queue of resources waiting for download. It also serves as the lock object for this
        /// queue and for the worker thread field.
        /// </summary>
        private static Queue<Resource> lLoadingResources = new Queue<Resource>();
        /// <summary>
        /// The running loader thread, or null when none is running. It is set and cleared only
        /// under the queue lock.
        /// </summary>
        private static Thread tLoadingResources = null;

        /// <summary>
        /// asynchronously loads resources
        /// </summary>
        private static void LoadResources()
        {
            // Drains the queue one resource at a time and downloads each outside the lock, so
            // UpdateResource can keep enqueueing during slow requests.
            while (true)
            {
                Resource resource = null;

                lock (lLoadingResources)
                {
                    if (lLoadingResources.Count > 0)
                    {
                        resource = lLoadingResources.Dequeue();
                    }
                    else
                    {
                        // The field is cleared inside the lock while the queue is seen empty. This
                        // lets the next UpdateResource start a new thread instead of relying on
                        // this one as it exits.
                        tLoadingResources = null;
                        break;
                    }
                }

                LoadResource(resource);
            }
        }

        /// <summary>
        /// Downloads a resource and returns its bytes. It returns null when the server answers 304
        /// or the request fails, in which case callers read from the cache instead. The result is
        /// stored in the resource's cache through UpdateCache.
        /// </summary>
        private static byte[] LoadResource(Resource resource)
        {
            resource.Status = AsyncResourceStatus.Loading;

            logger.DebugFormat("Resource '{0}' wird geladen...", resource.Name);
            try
            {
                var request = (HttpWebRequest)HttpWebRequest.Create(resource.Origin);
                // Timeout is in milliseconds, so requests give up after 30 seconds.
                request.Timeout = 30 * 1000;
                // With a known timestamp the request is conditional. The server can then answer
                // 304 Not Modified without a body.
                if (resource.Timestamp != null)
                {
                    request.IfModifiedSince = resource.Timestamp.Value;
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    responseStream.CopyTo(ms);
                    var responseContent = ms.ToArray();

                    // The new content is stored with the server's Last-Modified time. The resource
                    // is flagged so older servers do not queue it again this session.
                    resource.UpdateCache(responseContent, response.LastModified);

                    resource.HasBeenUpdatedInThisSession = true;

                    logger.DebugFormat("Web Ressource '{0}' wurde vom Server geladen...", resource.Name);
                    return responseContent;
                }
            }
            catch (Exception ex)
            {
                // HttpWebRequest reports 304 as a WebException. This case is told apart from real
                // failures by the HTTP status on the attached response and only marks the resource
                // as Cached.
                if (ex is WebException && ((WebException)ex).Response is HttpWebResponse && ((HttpWebResponse)(((WebException)ex).Response)).StatusCode == HttpStatusCode.NotModified)
                {
                    resource.Status = AsyncResourceStatus.Cached;

                    //file hasnt changed, load from cache
                    logger.DebugFormat("Web Ressource '{0}' wurde vom Cache geladen...", resource.Name);
                }
                else
                {
                    resource.Status = AsyncResourceStatus.LoadingFailed;

                    logger.DebugFormatException(ex, "Fehler beim laden der Web Ressource {0}", resource.Origin);
                    // On a real failure the cache is updated with null content after the status is
                    // set to LoadingFailed.
                    resource.UpdateCache(null);
                }
            }

            return null;
        }


        // tempfile's //
        public static string GetTempFile()
        {
            // Path.GetTempFileName creates an empty, uniquely named file in the user's temp folder
            // and returns its path.
            return Path.GetTempFileName();
        }


        private static string GetSafeFilename(String filename)
        {
            return new string(filename
                .Except(System.IO.Path.GetInvalidFileNameChars())
                .ToArray());
        }

        public static string GetInstallPath()
        {
            return PATH_DIASINSTDIR;
        }



        /// <summary>
        /// Looks up the pack's InstallPath in the 32-bit view of the local machine registry. If
        /// that is empty, it uses an "OSP" folder under the VB6 environment path. It throws
        /// NetworkClientException when neither gives a path.
        /// </summary>
        public static string GetOSPInstallPath()
        {
            string ret = null;

            // RegistryView.Registry32 reads the 32-bit registry view even in a 64-bit process.
            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey ospRegistryKey = lm.OpenSubKey(@"SOFTWARE\ELVAZO Office Solution Pack"))
                {
                    if (ospRegistryKey != null)
                    {
                        ret = ospRegistryKey.GetValue("InstallPath", null) as String;
                    }
                }
            }
            // The fallback folder is returned without checking that it exists.
            if (string.IsNullOrEmpty(ret))
            {
                var allUsersDir = VB6Environement.GetEnvironmentPath();
                if (!string.IsNullOrWhiteSpace(allUsersDir))
                {
                    return Path.Combine(allUsersDir, "OSP");
                }
            }
            if (string.IsNullOrEmpty(ret))
            {
                throw new NetworkClientException("Für diese Funktion muss das ELVAZO Office Solution Pack installiert sein.");
            }

            return ret;
        }


    }
}
