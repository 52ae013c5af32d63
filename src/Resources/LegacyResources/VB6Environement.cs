/*
 * Reads and writes the older VB6 client's settings. Connection configurations, recent menu entries
 * and OSP data live in an INI file whose folder comes from a machine-wide registry value; each
 * read reparses the whole file through ReadIni, and WriteIniSection rewrites the whole file with
 * one section replaced. Presentation settings live under per-user registry keys, one per
 * configuration, per configuration and program, or per configuration menu. They are read into
 * LegacyPresentationConfiguration and written back from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ELVAZO.NetworkClient.Model;
using Microsoft.Win32;

namespace ELVAZO.NetworkClient.Resources.LegacyResources
{
    /// <summary>
    /// Die Einstellungen des alten VB6 Clients:
    /// Konfigurationen, zuletzt verwendete Menüeinträge und OSP in der VB6 INI (ELVAZO.ini im Umgebungsverzeichnis),
    /// Darstellungseinstellungen in der VB6 Registry (HKCU\Software\VB and VBA Program Settings\ELVAZO).
    /// </summary>
    public static class VB6Environement
    {
        /// <summary>
        /// In a static field initializer the current method is the type initializer, so
        /// DeclaringType is this class.
        /// </summary>
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string REG_ENVIRONMENT = @"SOFTWARE\ELVAZO";
        private const string REG_ENVIRONMENT_PATH = "EnvironmentPath";
        private const string REG_VB6_SETTINGS = @"Software\VB and VBA Program Settings\ELVAZO\";

        private const string C_FILE_INI = "ELVAZO.ini";
        /// <summary>
        /// Instance sections are this prefix plus the instance name, trailing space included, e.g.
        /// "Instanz Test".
        /// </summary>
        private const string C_SECTION_INSTANCE = "Instanz ";
        private const string C_SECTION_RECENTS = "Zuletzt verwendet";
        private const string C_SECTION_OSP = "OSP";

        /// <summary>
        /// Das Umgebungsverzeichnis des VB6 Clients (für alle Benutzer), null wenn es keines gibt
        /// </summary>
        public static string GetEnvironmentPath()
        {
            // Uses the 32-bit registry view, so 64-bit Windows looks where 32-bit programs see the
            // value; a missing key or a non-string value yields null.
            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey environmentKey = lm.OpenSubKey(REG_ENVIRONMENT))
                {
                    return environmentKey == null ? null : environmentKey.GetValue(REG_ENVIRONMENT_PATH) as string;
                }
            }
        }

        // INI //

        public static ConfigClient ReadConfiguration(string instanceName)
        {
            Dictionary<string, string> section;
            // Section names match case-sensitively; a missing INI file gives an empty dictionary
            // and so ends in null here.
            if (ReadIni().TryGetValue(C_SECTION_INSTANCE + instanceName, out section))
            {
                return ToConfigClient(instanceName, section);
            }

            logger.DebugFormat("Die VB6 Konfiguration {0} wurde nicht gefunden.", instanceName);
            return null;
        }

        public static List<ConfigClient> ReadConfigurationList()
        {
            return ReadIni()
                .Where(x => x.Key.StartsWith(C_SECTION_INSTANCE))
                .Select(x => ToConfigClient(x.Key.Substring(C_SECTION_INSTANCE.Length), x.Value))
                .ToList();
        }

        public static List<MenufileItem> ReadMenuRecentItems(Menufile menu)
        {
            List<MenufileItem> result = new List<MenufileItem>();
            Dictionary<string, string> section;
            if (ReadIni().TryGetValue(C_SECTION_RECENTS, out section))
            {
                List<MenufileItem> items = GetItems(menu).ToList();
                // Keys are sorted as numbers, so "10" follows "9", and a non-numeric key makes
                // Convert.ToInt32 throw; values matching no item of the current menu are skipped.
                foreach (var recent in section.OrderBy(x => Convert.ToInt32(x.Key)))
                {
                    // When several items share a key, the first wins, and items directly in a
                    // group come before those of its subgroups.
                    MenufileItem item = items.FirstOrDefault(x => GetRecentKey(x) == recent.Value);
                    if (item != null)
                    {
                        result.Add(item);
                    }
                }
            }

            return result;
        }

        public static void WriteMenuRecentItems(List<MenufileItem> recents)
        {
            Dictionary<string, string> section = new Dictionary<string, string>();
            for (int i = 0; i < recents.Count; i++)
            {
                // Keys run from 1 in list order, e.g. three items give 1, 2 and 3; the whole
                // section is replaced, so older higher numbers vanish.
                section.Add((i + 1).ToString(), GetRecentKey(recents[i]));
            }

            WriteIniSection(C_SECTION_RECENTS, section);
        }

        public static void WriteOSPConfig(ConfigClient config)
        {
            WriteIniSection(C_SECTION_OSP, new Dictionary<string, string>
            {
                { "Name", config.Name },
                { "Server", config.ServerAddress },
                { "Bibliothek", config.Library },
                { "Port", config.Port.ToString() },
                { "SSL", config.UseSsl ? "1" : "0" }
            });
        }

        private static ConfigClient ToConfigClient(string instanceName, Dictionary<string, string> section)
        {
            string value;
            // Missing keys give null strings, port 310 and no SSL; only the exact value "1"
            // enables SSL, and a non-numeric Port makes Convert.ToInt32 throw.
            return new ConfigClient
            {
                Name = instanceName,
                ServerAddress = section.TryGetValue("Server", out value) ? value : null,
                Library = section.TryGetValue("Bibliothek", out value) ? value : null,
                Port = section.TryGetValue("Port", out value) ? Convert.ToInt32(value) : 310,
                UseSsl = section.TryGetValue("SSL", out value) && value == "1",
                AuthenticationServiceUrl = section.TryGetValue("Anmeldeserver", out value) ? value : null
            };
        }

        private static string GetRecentKey(MenufileItem item)
        {
            // Example: ABC, 1 and 5 give "ABC-1-5-", and a null mode gives "ABC--5-"; the recents
            // section stores this string and compares it exactly.
            return item.Program + "-" + item.ProgramMode + "-" + item.Ubidx + "-";
        }

        private static IEnumerable<MenufileItem> GetItems(MenufileEntry entry)
        {
            // Yields an entry's own items first, then recursively each child group's items; other
            // entry types are skipped.
            return entry.Entries.OfType<MenufileItem>().Concat(entry.Entries.OfType<MenufileGroup>().SelectMany(GetItems));
        }

        private static string GetIniFile()
        {
            string environmentPath = GetEnvironmentPath();
            // A missing or blank environment path means there is no VB6 environment, so nothing is
            // read or written.
            return string.IsNullOrWhiteSpace(environmentPath) ? null : Path.Combine(environmentPath, C_FILE_INI);
        }

        private static Dictionary<string, Dictionary<string, string>> ReadIni()
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();
            string iniFile = GetIniFile();
            if (iniFile == null || !File.Exists(iniFile))
            {
                return result;
            }

            Dictionary<string, string> section = null;
            // Lines are trimmed and read in the system's ANSI code page; a repeated section header
            // replaces the earlier section.
            foreach (string line in File.ReadAllLines(iniFile, Encoding.Default).Select(x => x.Trim()))
            {
                int pos = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new Dictionary<string, string>();
                    result[line.Substring(1, line.Length - 2)] = section;
                }
                else if (section != null && pos > 0)
                {
                    // Only in-section lines with a name before the first '=' are kept, and "Server
                    // = a=b" gives Server and "a=b"; a repeated name keeps its last value, and
                    // lines before the first header are dropped.
                    section[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
            }

            return result;
        }

        private static void WriteIniSection(string name, Dictionary<string, string> values)
        {
            string iniFile = GetIniFile();
            if (iniFile == null)
            {
                logger.DebugFormat("Es gibt keine VB6 Umgebung, der Abschnitt {0} wird nicht geschrieben.", name);
                return;
            }

            Dictionary<string, Dictionary<string, string>> ini = ReadIni();
            // Replaces the named section or adds it; every section ReadIni kept is then written
            // back, and File.WriteAllText creates the file if it is absent.
            ini[name] = values;

            StringBuilder content = new StringBuilder();
            foreach (var section in ini)
            {
                content.AppendLine("[" + section.Key + "]");
                foreach (var value in section.Value)
                {
                    content.AppendLine(value.Key + "=" + value.Value);
                }
            }

            File.WriteAllText(iniFile, content.ToString(), Encoding.Default);
        }

        // Registry //

        public static ConfigPresentation ReadPresentationConfiguration(string configName)
        {
            return new ConfigPresentation { LegacyPresentationConfiguration = ReadSettings(configName) };
        }

        public static void WritePresentationConfig(SessionData sessionData, ConfigPresentation config, string configName)
        {
            WriteSettings(configName, config);
        }

        public static ConfigPresentationMask ReadMaskPresentationConfig(SessionData sessionData)
        {
            return new ConfigPresentationMask { LegacyPresentationConfiguration = ReadSettings(GetMaskSection(sessionData)) };
        }

        public static void WriteMaskPresentationConfig(SessionData sessionData, ConfigPresentationMask config)
        {
            WriteSettings(GetMaskSection(sessionData), config);
        }

        public static ConfigPresentationMask ReadMenuMaskPresentationConfig(SessionData sessionData)
        {
            return new ConfigPresentationMask { LegacyPresentationConfiguration = ReadSettings(GetMenuMaskSection(sessionData)) };
        }

        public static void WriteMenuMaskPresentationConfig(SessionData sessionData, ConfigPresentationMask config)
        {
            WriteSettings(GetMenuMaskSection(sessionData), config);
        }

        private static string GetMaskSection(SessionData sessionData)
        {
            // One key per configuration and login program, e.g. "Test_ABC"; ConfigClient must be
            // set, or this throws.
            return sessionData.ConfigClient.Name + "_" + sessionData.LoginProgram;
        }

        private static string GetMenuMaskSection(SessionData sessionData)
        {
            // Example: "Test_Menu", the same key a login program named Menu would get.
            return sessionData.ConfigClient.Name + "_Menu";
        }

        private static LegacyPresentationConfiguration ReadSettings(string section)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_VB6_SETTINGS + section))
            {
                if (key != null)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        // Every value type becomes a string, e.g. DWORD 1 becomes "1"; a missing
                        // key leaves the result empty, and the reading constructor makes it start
                        // unmodified.
                        values[name] = Convert.ToString(key.GetValue(name));
                    }
                }
            }

            return new LegacyPresentationConfiguration(values);
        }

        private static void WriteSettings(string section, ConfigPresentationBase config)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_VB6_SETTINGS + section))
            {
                foreach (var value in config.LegacyPresentationConfiguration.Values)
                {
                    // Writes all values, changed or not, with null as an empty string; registry
                    // values absent from the configuration stay in place.
                    key.SetValue(value.Key, value.Value ?? "");
                }
            }
        }
    }
}
