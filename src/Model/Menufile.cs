/*
 * Models the menu file as a tree: every entry has a description, an icon number and child entries;
 * groups add open and closed icons; items name a program, mode and Ubidx; and the root Menufile
 * carries its own icon and version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ELVAZO.NetworkClient.Resources;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Gemeinsame Basis der Gruppen und Einträge der Menüdatei
    /// </summary>
    public abstract class MenufileEntry
    {
        public string Beschreibung { get; set; }
        public int IconNummer { get; set; }
        public List<MenufileEntry> Entries { get; set; }

        protected MenufileEntry()
        {
            Entries = new List<MenufileEntry>();
        }
    }

    public class MenufileGroup : MenufileEntry
    {
        public ResourceIcon IconOpen { get; set; }
        public ResourceIcon IconClosed { get; set; }
    }

    public class MenufileGroupRecent : MenufileGroup
    {
    }

    public class MenufileGroupFavoriten : MenufileGroup
    {
    }

    public class MenufileItem : MenufileEntry
    {
        public string Program { get; set; }
        public string ProgramMode { get; set; }
        public string Ubidx { get; set; }
        public ResourceIcon Icon { get; set; }
    }

    public class Menufile : MenufileGroup
    {
        public ResourceIcon Icon { get; set; }
        public MenufileVersion Version { get; set; }
    }

    public class MenufileVersion
    {
        public decimal Version { get; set; }

        /// <summary>
        /// Die erste Zeile der Menüdatei nennt die Version, z.B. "VER;4.10"
        /// </summary>
        public static MenufileVersion Parse(string line)
        {
            // Takes the text after the last semicolon, so "VER;4.10" gives 4.10 and a line with no
            // semicolon is parsed whole; the invariant culture keeps the dot as decimal separator
            // on any system locale.
            string version = line.Substring(line.LastIndexOf(';') + 1).Trim();
            return new MenufileVersion { Version = Decimal.Parse(version, CultureInfo.InvariantCulture) };
        }
    }
}
