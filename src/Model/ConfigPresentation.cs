/*
 * Keeps presentation settings as string name/value pairs, with a flag recording whether any value
 * changed after loading. ConfigPresentationBase wraps one such store and forwards HasModified to
 * it; ConfigPresentation adds the menu's recent entries, and ConfigPresentationMask adds nothing.
 */
using System.Collections.Generic;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Die Darstellungseinstellungen des alten VB6 Clients (Name und Wert)
    /// </summary>
    public class LegacyPresentationConfiguration
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private bool modified;

        public LegacyPresentationConfiguration()
        {
        }

        /// <summary>
        /// Eingelesene Werte, sie gelten als unverändert
        /// </summary>
        public LegacyPresentationConfiguration(IDictionary<string, string> readValues)
        {
            // Copies the values, so later changes to the caller's dictionary do not reach this
            // store; modified stays false.
            values = new Dictionary<string, string>(readValues);
        }

        public string this[string name]
        {
            get
            {
                string value;
                return values.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                // Compares through the getter, where a missing name reads as null, so setting null
                // on a missing name or repeating the same value leaves modified false, while a
                // real change such as "A" to "B" sets it.
                if (this[name] != value)
                {
                    values[name] = value;
                    modified = true;
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> Values
        {
            get { return values; }
        }

        public bool HasModified()
        {
            return modified;
        }
    }

    public abstract class ConfigPresentationBase
    {
        public LegacyPresentationConfiguration LegacyPresentationConfiguration { get; set; }

        protected ConfigPresentationBase()
        {
            LegacyPresentationConfiguration = new LegacyPresentationConfiguration();
        }

        public bool HasModified()
        {
            return LegacyPresentationConfiguration.HasModified();
        }
    }

    public class ConfigPresentation : ConfigPresentationBase
    {
        /// <summary>
        /// Zuletzt verwendete Einträge des Menüs
        /// </summary>
        public List<MenufileItem> MenuRecents { get; set; }

        public ConfigPresentation()
        {
            MenuRecents = new List<MenufileItem>();
        }
    }

    public class ConfigPresentationMask : ConfigPresentationBase
    {
    }
}
