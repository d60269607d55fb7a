/*
 * Loads the string table on the first lookup and answers every later LoadString from that cached
 * dictionary. A missing file gives an empty table, so each id then comes back as itself.
 * ReplacePlaceHolder fills a placeholder in text that LoadString returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Utilities.Common
{
    /// <summary>
    /// The English string table, shipped as Resources/Strings.txt beside the assembly: one
    /// "ID=text" a line, "\n" in a text stands for a line break. An unknown id returns the id.
    /// </summary>
    public static class ResourceProvider
    {
        private static Dictionary<string, string> table;

        private static Dictionary<string, string> Table
        {
            get
            {
                // Built once for the life of the process; edits to the file after the first lookup
                // are not seen.
                if (table == null)
                {
                    var strings = new Dictionary<string, string>();
                    string file = Path.Combine(Path.GetDirectoryName(typeof(ResourceProvider).Assembly.Location), "Resources", "Strings.txt");
                    if (File.Exists(file))
                    {
                        foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                        {
                            int split = line.IndexOf('=');
                            // Lines without '=' or with '=' first (an empty key) and lines
                            // starting with '#' are skipped.
                            if (split > 0 && !line.StartsWith("#"))
                            {
                                // The key is trimmed but the text keeps its spaces, and a repeated
                                // key keeps the later line; " Title = Back up" gives key "Title"
                                // and text " Back up".
                                strings[line.Substring(0, split).Trim()] = line.Substring(split + 1).Replace("\\n", Environment.NewLine);
                            }
                        }
                    }
                    table = strings;
                }
                return table;
            }
        }

        public static string LoadString(string id)
        {
            string text;
            // A null id is returned as null without touching the dictionary.
            if (id != null && Table.TryGetValue(id, out text))
            {
                return text;
            }
            return id;
        }

        public static string ReplacePlaceHolder(string text, string placeHolder, string value)
        {
            // Null or empty text or placeholder returns the text unchanged; a null value removes
            // every occurrence of the placeholder.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(placeHolder))
            {
                return text;
            }
            return text.Replace(placeHolder, value ?? string.Empty);
        }
    }
}
