/*
 * Returns the default Office installation folder with exactly one trailing directory separator, or
 * throws NoOfficeInstalledException when no installation with a path is found.
 */
using ELVAZO.NetworkClient.Exceptions;
using System;
using System.IO;

namespace ELVAZO.NetworkClient.Resources
{
    static class OfficeHelper
    {
        public static string GetOfficePath()
        {
            OfficeVersionInformation versionInformation = OfficeVersion.GetCurrentOfficeVersionInformation();

            if (versionInformation != null && !String.IsNullOrEmpty(versionInformation.DefaultPath))
            {
                // Trimming first means a path that already ends in a separator, such as "D:\Off\",
                // still comes back with only one.
                return versionInformation.DefaultPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            else
                throw new NoOfficeInstalledException("Auf diesem Arbeitsplatz ist Microsoft Office nicht installiert.");
        }
    }
}
