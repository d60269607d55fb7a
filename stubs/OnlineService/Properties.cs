// Stand-in for the key/value file store of the vendor cloud client SDK (BackItUp.OnlineService.Properties).
// One "key=value" line per entry, UTF-8; backslash, line breaks and '=' are escaped.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BackItUp.OnlineService
{
    public class Properties
    {
        private readonly string filePath;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public Properties(string folder, string fileName)
        {
            filePath = Path.Combine(folder, fileName);
        }

        /// <summary>Replaces the values in memory with the file's; a missing file gives none.</summary>
        public void Load()
        {
            lock (values)
            {
                values.Clear();
                if (!File.Exists(filePath))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(filePath, Encoding.UTF8))
                {
                    // An escaped '=' never appears raw, so the first raw '=' splits key and value.
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        values[Unescape(line.Substring(0, split))] = Unescape(line.Substring(split + 1));
                    }
                }
            }
        }

        /// <summary>Writes all values; the folder must exist. Null values are not written.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            lock (values)
            {
                foreach (KeyValuePair<string, string> pair in values)
                {
                    if (pair.Value != null)
                    {
                        text.Append(Escape(pair.Key)).Append('=').Append(Escape(pair.Value)).Append('\n');
                    }
                }
            }
            File.WriteAllText(filePath, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>The value, or null when the key is absent.</summary>
        public string LoadProperty(string key)
        {
            lock (values)
            {
                string value;
                return values.TryGetValue(key, out value) ? value : null;
            }
        }

        public void SetProperty(string key, string value)
        {
            lock (values)
            {
                values[key] = value;
            }
        }

        public void RemoveProperty(string key)
        {
            lock (values)
            {
                values.Remove(key);
            }
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("=", "\\e");
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 'e' ? '=' : next);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
