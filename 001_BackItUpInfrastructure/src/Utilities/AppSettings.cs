/*
 * Keeps the program's settings as string pairs in memory, loads them from an XML file on first use
 * and writes the whole set back on every persistent change. One lock, on the stored dictionary,
 * guards both dictionaries and the loaded flag. Reads check the in-memory-only cached values
 * before the stored ones, and SetSetting removes any cached value for its key so that the stored
 * value becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Utilities.Common;

namespace Utilities
{
    /// <summary>
    /// The program's settings, kept as key/value pairs in Settings.xml in the data root. Cached
    /// settings live in memory only and hide a stored value of the same key.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Created when the class is first used; the file is read only on the first access that
        /// calls EnsureLoaded.
        /// </summary>
        private static readonly AppSettings instance = new AppSettings();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> cachedSettings = new Dictionary<string, string>();
        /// <summary>
        /// Set only after a Load completes, so EnsureLoaded reads the file once, unless Load is
        /// called again.
        /// </summary>
        private bool isLoaded;

        public static AppSettings Instance
        {
            get { return instance; }
        }

        private static string SettingsFile
        {
            get { return Path.Combine(FolderDefine.DataRoot, "Settings.xml"); }
        }

        /// <summary>
        /// Whether this copy is the freemium edition, whose pro features need no subscription. This
        /// build is the subscription edition; no setting changes that.
        /// </summary>
        public bool IsFreemiumVersion
        {
            get { return false; }
        }

        public void Load()
        {
            lock (settings)
            {
                // Clearing the cached dictionary here means any load, including the implicit first
                // one, discards values set only through SetCachedSetting.
                settings.Clear();
                cachedSettings.Clear();
                if (File.Exists(SettingsFile))
                {
                    // A malformed file throws out of Load before isLoaded is set, leaving both
                    // dictionaries empty, so the next access tries to load again.
                    foreach (XElement element in XDocument.Load(SettingsFile).Root.Elements("Setting"))
                    {
                        // A later element with the same Key overwrites an earlier one; an element
                        // without a Key attribute gives a null key, which the dictionary rejects
                        // with an exception.
                        settings[(string)element.Attribute("Key")] = (string)element.Attribute("Value");
                    }
                }
                isLoaded = true;
            }
        }

        public string GetString(string key, string defaultValue)
        {
            string value;
            return TryGet(key, out value) ? value : defaultValue;
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            string text;
            bool value;
            // bool.TryParse ignores case, so "True" and "false" both parse, while "1" or "yes"
            // return the default.
            return TryGet(key, out text) && bool.TryParse(text, out value) ? value : defaultValue;
        }

        public long GetLong(string key, long defaultValue)
        {
            string text;
            long value;
            // Invariant integer parse: "1500" gives 1500, while "1,500" or a value out of long's
            // range returns the default.
            return TryGet(key, out text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public void SetSetting(string key, object value)
        {
            lock (settings)
            {
                // Loading first stops the save below from writing a file that holds only this key
                // and losing the keys already on disk.
                EnsureLoaded();
                cachedSettings.Remove(key);
                // Invariant conversion keeps stored numbers parseable by GetLong in any culture,
                // so 1.5 is stored as "1.5", not "1,5"; a null value is stored as an empty string.
                settings[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                var root = new XElement("Settings");
                foreach (var pair in settings)
                {
                    root.Add(new XElement("Setting", new XAttribute("Key", pair.Key), new XAttribute("Value", pair.Value ?? string.Empty)));
                }
                // The whole file is rewritten from the stored dictionary on each call, and cached
                // settings are never written; if Save throws, the new value still stays in memory.
                new XDocument(root).Save(SettingsFile);
            }
        }

        /// <summary>
        /// Does not load the file; the value hides a stored value with the same key until
        /// SetSetting on that key or a Load clears it.
        /// </summary>
        public void SetCachedSetting(string key, object value)
        {
            lock (settings)
            {
                cachedSettings[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private bool TryGet(string key, out string value)
        {
            lock (settings)
            {
                EnsureLoaded();
                // The short-circuit reads the stored value only when no cached value exists for
                // the key.
                return cachedSettings.TryGetValue(key, out value) || settings.TryGetValue(key, out value);
            }
        }

        private void EnsureLoaded()
        {
            // Runs under the settings lock, and Load takes that same lock again, which works
            // because Monitor locks are reentrant.
            if (!isLoaded)
            {
                Load();
            }
        }
    }
}
