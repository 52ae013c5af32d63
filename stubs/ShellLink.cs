// Stand-in for vbAccelerator's ShellLink, the COM wrapper around the Windows shell link (.lnk).
// Not the real wrapper: it keeps only the members the client calls, and Save() writes the
// link's fields as plain text ("Name=Value" lines) into ShortCutFile.
using System.IO;

namespace vbAccelerator.Components.Shell
{
    public class ShellLink
    {
        public enum LinkDisplayMode
        {
            edmNormal = 1,
            edmMinimized = 7,
            edmMaximized = 3
        }

        public string ShortCutFile { get; set; }
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string IconPath { get; set; }
        public LinkDisplayMode DisplayMode { get; set; }
        public string AppUserModelID { get; set; }

        public void Save()
        {
            File.WriteAllLines(ShortCutFile, new[]
            {
                "Target=" + Target,
                "Arguments=" + Arguments,
                "Description=" + Description,
                "IconPath=" + IconPath,
                "DisplayMode=" + DisplayMode,
                "AppUserModelID=" + AppUserModelID
            });
        }
    }
}
