/*
 * Holds the Office data that OfficeVersion reads from the registry. It stores one install path per
 * program, the suite's display name and version from the uninstall entries, and the version and
 * bitness found under the Office key. The Version properties turn these strings into decimals so
 * the two sources can be compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace ELVAZO.NetworkClient.Resources
{
    public class OfficeApplicationVersionInformation
    {
        public string ProgramName { get; set; }
        public string Path { get; set; }
    }

    public class OfficeSuiteVersionInformation
    {
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }

        public decimal Version
        {
            get
            {
                // Keeps only the text before the first dot, so "16.0.4266.1001" gives 16. A
                // version without a dot makes Substring throw.
                return decimal.Parse(DisplayVersion.Substring(0, DisplayVersion.IndexOf('.')));
            }
        }
    }

    public class OfficeVersionInformation
    {
        public OfficeBitVersion BitVersion { get; set; }
        public string VersionString { get; set; }

        public decimal Version
        {
            get
            {
                // The invariant culture parses "16.0" as 16.0 on any locale, and decimal equality
                // treats 16.0 and 16 as equal.
                return decimal.Parse(VersionString, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
        }

        public string DefaultPath
        {
            get
            {
                // Prefers the "Common" entry or the "ClickToRunStoreDefault" entry that
                // OfficeVersion creates for Click-to-Run. Otherwise it takes the first
                // application, or returns null when the list is empty.
                var commonInstallRoot = InstalledApplications.FirstOrDefault(x => x.ProgramName == "Common" || x.ProgramName == "ClickToRunStoreDefault");
                if (commonInstallRoot == null)
                    commonInstallRoot = InstalledApplications.FirstOrDefault();

                if (commonInstallRoot != null)
                    return commonInstallRoot.Path;
                else
                    return null;
            }
        }

        public List<OfficeApplicationVersionInformation> InstalledApplications { get; set; }

        public OfficeVersionInformation()
        {
            InstalledApplications = new List<OfficeApplicationVersionInformation>();
        }
    }
}
