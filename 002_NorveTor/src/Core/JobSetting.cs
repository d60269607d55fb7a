/*
 * Keeps a job's settings as a string dictionary in memory and stores it as a JobSetting root of
 * Setting elements with Key and Value attributes, one file named after the job id. Load, Save and
 * Delete are static and find the file by job id alone; the instance methods only change the
 * dictionary, which reaches the disk when Save is called.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Utilities.Common;

namespace NorveTor.Core
{
    /// <summary>Per-job key/value settings, one XML file a job in the JobSetting folder.</summary>
    public class JobSetting
    {
        /// <summary>
        /// Keys are case-sensitive; a null value is allowed in memory.
        /// </summary>
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        private static string GetFile(string jobId)
        {
            return Path.Combine(FolderDefine.JobSettingFolder, jobId + ".xml");
        }

        /// <summary>Null when the job has no settings.</summary>
        public static JobSetting Load(string jobId)
        {
            string file = GetFile(jobId);
            if (!File.Exists(file))
            {
                return null;
            }
            var jobSetting = new JobSetting();
            foreach (XElement element in XDocument.Load(file).Root.Elements("Setting"))
            {
                // A missing Value attribute reads as null, and a repeated Key keeps the later
                // value.
                jobSetting.settings[(string)element.Attribute("Key")] = (string)element.Attribute("Value");
            }
            return jobSetting;
        }

        public static void Save(string jobId, JobSetting jobSetting)
        {
            // Rewrites the whole file; a null value is written as an empty string, so after a
            // reload it reads as "" rather than null.
            new XDocument(new XElement("JobSetting",
                jobSetting.settings.Select(s => new XElement("Setting", new XAttribute("Key", s.Key), new XAttribute("Value", s.Value ?? string.Empty)))))
                .Save(GetFile(jobId));
        }

        /// <summary>
        /// False when the job had no settings file.
        /// </summary>
        public static bool Delete(string jobId)
        {
            string file = GetFile(jobId);
            if (!File.Exists(file))
            {
                return false;
            }
            File.Delete(file);
            return true;
        }

        public void SetSetting(string key, string value)
        {
            settings[key] = value;
        }

        public string GetByKey(string key)
        {
            string value;
            // Null both for an absent key and for a key stored with a null value.
            return settings.TryGetValue(key, out value) ? value : null;
        }

        public void RemoveByKey(string key)
        {
            settings.Remove(key);
        }
    }
}
