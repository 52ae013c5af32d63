/*
 * Reads Office installations from the registry and caches them in static lists on the first call,
 * so registry changes made later are not seen. GetOfficeVersionInformation builds one entry per
 * Office version key with its programs' install paths. GetOfficeSuiteVersionInformation reads the
 * suite name and version from the uninstall entries. GetCurrentOfficeVersionInformation pairs the
 * two lists by major version. GetCurrentOfficeApplicationVersionInformation takes the version from
 * a program's class registration instead and looks that program up in the same list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELVAZO.NetworkClient.Resources
{
    /// <summary>
    /// Office Version Liste
    /// 12-0 Office 2007
    /// 14-0 Office 2010
    /// 15-0 Office 2013
    /// 16-0 Office 2016
    /// </summary>
    public static class OfficeVersion
    {
        /// <summary>
        /// The Wow6432Node path is where 64-bit Windows keeps the registry entries of 32-bit
        /// programs.
        /// </summary>
        private const string REG_OFFICE_VERSION_6432 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string REG_OFFICE_VERSION_32 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The subkeys of these keys are named by Office version, and each version key holds one
        /// subkey per program.
        /// </summary>
        private const string REG_OFFICE_PROGRAM_6432 = @"SOFTWARE\Wow6432Node\Microsoft\Office";
        private const string REG_OFFICE_PROGRAM_32 = @"SOFTWARE\Microsoft\Office";

        /// <summary>
        /// Null until the first call and never reset afterwards. It lists only the versions that
        /// have at least one program with an install path.
        /// </summary>
        private static List<OfficeVersionInformation> cachedOfficeAppInfo = null;

        public static List<OfficeVersionInformation> GetOfficeVersionInformation()
        {
            if (cachedOfficeAppInfo == null)
            {
                cachedOfficeAppInfo = new List<OfficeVersionInformation>();
                var officeBitVersion = OfficeBitVersion.BitVersion32;
                // Declared outside the bitness loop, so it still holds the last version name from
                // the first pass when the second pass starts.
                string currentOfficeVersion = "";

                //Durchlauf über 32 Bit (j=0) & 64 Bit (j=1)
                for (int j = 0; j < 2; j++)
                {
                    string path = "";
                    officeBitVersion = (OfficeBitVersion)j;

                    //Versionszeichenfolge für den Pfad der Registryeinträge ermitteln
                    if (officeBitVersion == OfficeBitVersion.BitVersion64)
                    {
                        path = REG_OFFICE_PROGRAM_6432;
                    }
                    else if (officeBitVersion == OfficeBitVersion.BitVersion32) 
                    {
                        path = REG_OFFICE_PROGRAM_32;
                    }

                    // With RegistryView.Default, the registry view follows the bitness of the
                    // running process.
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                    {
                        if (key != null)
                        {
                            using (RegistryKey registryOfficePrograms = key.OpenSubKey(path))
                            {
                                if (registryOfficePrograms != null)
                                {
                                    OfficeVersionInformation officeInformation = null;
                                    // Every subkey name is taken as a version string, and each
                                    // name that differs from the previous one starts a new
                                    // OfficeVersionInformation.
                                    foreach (string versionString in registryOfficePrograms.GetSubKeyNames())
                                    {
                                        //Office Version
                                        if (versionString != currentOfficeVersion)
                                        {
                                            //Die zuvor ermittelte Office-Version wird in die Liste der gefundenen Versionen aufgenommen.
                                            if (officeInformation != null && officeInformation.InstalledApplications.Count > 0)
                                            {
                                                cachedOfficeAppInfo.Add(officeInformation);
                                            }

                                            //Bestimmung der Bit-Version über den Outlook-Eintrag
                                            officeInformation = new OfficeVersionInformation();
                                            officeInformation.VersionString = versionString;
                                            officeInformation.BitVersion = OfficeBitVersion.BitVersion32;
                                            officeInformation.InstalledApplications = new List<OfficeApplicationVersionInformation>();

                                            currentOfficeVersion = versionString;
                                            using (RegistryKey registryOutlook = key.OpenSubKey(path + "\\" + versionString + "\\Outlook"))
                                            {
                                                if (registryOutlook != null)
                                                {
                                                    // GetValue falls back to "x86", so only an exact
                                                    // "x64" marks a 64-bit install; a missing Outlook
                                                    // key or Bitness value leaves it 32-bit.
                                                    if (registryOutlook.GetValue("Bitness", "x86").ToString() == "x64")
                                                    {
                                                        officeInformation.BitVersion = OfficeBitVersion.BitVersion64;
                                                    }
                                                }
                                            }
                                        }

                                        using (RegistryKey registryVersion = key.OpenSubKey(path + "\\" + versionString))
                                        {
                                            if (registryVersion != null)
                                            {
                                                foreach (string programName in registryVersion.GetSubKeyNames())
                                                {
                                                    if (programName == "ClickToRunStore")
                                                    {
                                                        // Click-to-Run keeps its path in the unnamed default
                                                        // value of the Applications subkey, which
                                                        // GetValue("") reads.
                                                        using (RegistryKey registryInstallRoot = key.OpenSubKey(path + "\\" + versionString + "\\" + programName + "\\Applications"))
                                                        {
                                                            if (registryInstallRoot != null)
                                                            {
                                                                if (registryInstallRoot.GetValue("") != null)
                                                                {
                                                                    var newEntry = new OfficeApplicationVersionInformation();
                                                                    newEntry.Path = registryInstallRoot.GetValue("").ToString();
                                                                    // This fixed name is the one that DefaultPath looks
                                                                    // for first.
                                                                    newEntry.ProgramName = "ClickToRunStoreDefault";
                                                                    officeInformation.InstalledApplications.Add(newEntry);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // For every other program the path comes from the
                                                        // Path value under InstallRoot, and programs without
                                                        // that value are skipped. Example: version "16.0"
                                                        // with a Word\InstallRoot Path value gives an entry
                                                        // named "Word".
                                                        using (RegistryKey registryInstallRoot = key.OpenSubKey(path + "\\" + versionString + "\\" + programName + "\\InstallRoot"))
                                                        {
                                                            if (registryInstallRoot != null)
                                                            {
                                                                if (registryInstallRoot.GetValue("Path") != null)
                                                                {
                                                                    var newEntry = new OfficeApplicationVersionInformation();
                                                                    newEntry.Path = registryInstallRoot.GetValue("Path").ToString();
                                                                    newEntry.ProgramName = programName;
                                                                    officeInformation.InstalledApplications.Add(newEntry);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // The add inside the loop runs only when the next version
                                    // begins, so the last version of this pass has to be added
                                    // here.
                                    if (officeInformation != null && officeInformation.InstalledApplications.Count > 0)
                                        cachedOfficeAppInfo.Add(officeInformation);
                                }
                            }
                        }
                    }
                }
            }
            return cachedOfficeAppInfo;
        }

        /// <summary>
        /// Scans every HKEY_CLASSES_ROOT subkey for one whose name equals
        /// "&lt;applicationType&gt;.Application" ignoring case. It returns the default value of
        /// that key's CurVer subkey, and null if there is no such key or no CurVer.
        /// </summary>
        public static string GetOfficeClassVersion(OfficeApplicationType applicationType)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            {
                if (key != null)
                {
                    foreach (string classRoot in key.GetSubKeyNames())
                    {
                        using (RegistryKey curver = key.OpenSubKey(classRoot + "\\CurVer\\"))
                        {
                            if (classRoot.ToUpperInvariant() == (applicationType.ToString() + ".Application").ToUpperInvariant())
                            {
                                if (curver != null)
                                {
                                    return curver.GetValue("").ToString();
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Filled on the first call and kept even when empty, so a computer without Office is not
        /// scanned again.
        /// </summary>
        private static List<OfficeSuiteVersionInformation> cachedOfficeSuiteInfo = null; 

        public static OfficeSuiteVersionInformation GetOfficeSuiteVersionInformation()
        {
            if (cachedOfficeSuiteInfo == null)
            {
                cachedOfficeSuiteInfo = new List<OfficeSuiteVersionInformation>();
                RegistryKey registry;
                string displayName = null;
                for (int j = 0; j < 2; j++)
                {
                    string path = "";
                    if (j == 0)
                    {
                        // The Wow6432Node path is read first, so its matches come first and win in
                        // the FirstOrDefault below.
                        path = REG_OFFICE_VERSION_6432;
                    }
                    else if (j == 1)
                    {
                        path = REG_OFFICE_VERSION_32;
                    }

                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                    {
                        using (RegistryKey registryVersions = key.OpenSubKey(path))
                        {
                            if (registryVersions != null)
                            {
                                foreach (string programName in registryVersions.GetSubKeyNames())
                                {
                                    // Uninstall subkeys whose names contain a brace are skipped.
                                    if (programName.Contains("{"))
                                        continue;

                                    registry = registryVersions.OpenSubKey(programName);
                                    if (registry != null)
                                    {
                                        displayName = registry.GetValue("DisplayName") as string;
                                        // The check is a case-sensitive substring match.
                                        // DisplayVersion becomes null when that value is missing
                                        // or is not a string.
                                        if (displayName != null && displayName.Contains("Microsoft Office"))
                                        {
                                            OfficeSuiteVersionInformation info = new OfficeSuiteVersionInformation();
                                            info.DisplayName = displayName;
                                            info.DisplayVersion = registry.GetValue("DisplayVersion") as string;
                                            cachedOfficeSuiteInfo.Add(info);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Only the first suite found is used, and the result is null when none was found.
            return cachedOfficeSuiteInfo.FirstOrDefault();
        }

        public static OfficeApplicationVersionInformation GetCurrentOfficeApplicationVersionInformation(OfficeApplicationType applicationType)
        {
            // Example: a CurVer value "Name.Application.16" passes the dot check. The text after
            // the last dot, "16", parses to 16, which matches the version entry "16.0" because
            // decimal 16.0 equals 16.
            var versionString = GetOfficeClassVersion(applicationType);
            if (!String.IsNullOrEmpty(versionString))
            {
                //OFFICE.VERSION.[15.0]
                var versionStringIndex = versionString.IndexOf('.');
                // The value must contain a dot that is not its first character.
                if (versionStringIndex > 0)
                {
                    decimal version;
                    var source = versionString.Substring(versionString.LastIndexOf('.') + 1);
                    if (decimal.TryParse(source, out version))
                    {
                        var versions = OfficeVersion.GetOfficeVersionInformation();
                        var officeVersion = versions.FirstOrDefault(x => x.Version == version);
                        if (officeVersion != null)
                        {
                            // Returns the first program whose name contains the type name,
                            // ignoring case, or null if none does.
                            return officeVersion.InstalledApplications.FirstOrDefault(x => x.ProgramName.ToLowerInvariant().Contains(applicationType.ToString().ToLowerInvariant()));
                        }
                    }
                }
            }
            return null;
        }

        public static OfficeVersionInformation GetCurrentOfficeVersionInformation()
        {
            var versions = OfficeVersion.GetOfficeVersionInformation();
            var officeVersionInfo = OfficeVersion.GetOfficeSuiteVersionInformation();
            if (officeVersionInfo != null)
            {
                // Example: a suite DisplayVersion of "16.0.4266.1001" gives 16 and selects the
                // version entry "16.0". The result is null when no version entry has that major
                // version.
                return versions.FirstOrDefault(x => x.Version == officeVersionInfo.Version);
            }
            else
                return null;
        }
    }
}
