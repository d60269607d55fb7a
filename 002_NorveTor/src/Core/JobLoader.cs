/*
 * Reads and writes jobs and job errors as XML files with XmlSerializer, returning null or false
 * instead of throwing on unreadable files or failed writes, and logging the cause. Loading accepts
 * a single Job root or a list of backup jobs, of which it takes the first. Saving writes through a
 * temporary file that then replaces the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using BackItUp.NLogger;
using NorveTor.Error;
using NorveTor.Models;

namespace NorveTor.Core
{
    /// <summary>
    /// Job files (.nji, .nbi) are XML written by XmlSerializer: the declaration on line 1, the root
    /// element on line 2. An empty path is ignored by every member.
    /// </summary>
    public class JobLoader
    {
        /// <summary>
        /// Built once per type and shared by every loader instance.
        /// </summary>
        private static readonly XmlSerializer jobSerializer = new XmlSerializer(typeof(Job));
        private static readonly XmlSerializer errorSerializer = new XmlSerializer(typeof(JobError));

        public Job Load(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            // Only XML and serializer errors are caught here; I/O errors such as a locked file
            // reach the caller, unlike LoadError, which catches everything.
            try
            {
                using (XmlReader reader = XmlReader.Create(path))
                {
                    // Skips the declaration, so LocalName is the name of the root element.
                    reader.MoveToContent();
                    // A list root yields its first job, or null when the list is empty.
                    if (reader.LocalName == "ArrayOfBackupJob")
                    {
                        var jobs = (List<BackupJob>)new XmlSerializer(typeof(List<BackupJob>)).Deserialize(reader);
                        return jobs.Count > 0 ? jobs[0] : null;
                    }
                    // A root that is not a Job throws InvalidOperationException, which is logged
                    // and turned into null.
                    return (Job)jobSerializer.Deserialize(reader);
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is InvalidOperationException)
            {
                LogHelper.DefaultLogger.Error("JobLoader Load " + path, ex);
                return null;
            }
        }

        public bool Save(Job job, string path)
        {
            return Write(jobSerializer, job, path);
        }

        /// <summary>Null when the file is missing or unreadable.</summary>
        public JobError LoadError(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            try
            {
                using (var reader = XmlReader.Create(path))
                {
                    return (JobError)errorSerializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                LogHelper.DefaultLogger.Error("JobLoader LoadError " + path, ex);
                return null;
            }
        }

        public bool SaveError(JobError error, string path)
        {
            return Write(errorSerializer, error, path);
        }

        public void Delete(string path)
        {
            DeleteFile(path);
        }

        public void DeleteError(string path)
        {
            DeleteFile(path);
        }

        private static void DeleteFile(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>Writes through a temporary file, so a failed write leaves the old file.</summary>
        private static bool Write(XmlSerializer serializer, object value, string path)
        {
            // Nothing is written for an empty path or a null value, and the result is false.
            if (string.IsNullOrEmpty(path) || value == null)
            {
                return false;
            }
            try
            {
                // Creates the target's folder first, so a job can be saved into a folder that does
                // not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temporary file sits beside the target, such as job.nji.tmp, so the final
                // move stays on one volume.
                string tempPath = path + ".tmp";
                // UTF-8 without a byte-order mark, indented.
                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
                using (XmlWriter writer = XmlWriter.Create(tempPath, settings))
                {
                    serializer.Serialize(writer, value);
                }
                // File.Move does not overwrite, so the old file is deleted first; if the move then
                // fails, the new content is still in the .tmp file.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tempPath, path);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false; a .tmp left behind is overwritten
                // by the next save, as XmlWriter.Create truncates an existing file.
                LogHelper.DefaultLogger.Error("JobLoader Save " + path, ex);
                return false;
            }
        }
    }
}
