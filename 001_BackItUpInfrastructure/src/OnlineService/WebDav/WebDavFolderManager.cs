using System;
using System.Collections.Concurrent;
using System.IO;
using BackItUp.OnlineService.WebDav.Model;

namespace BackItUp.OnlineService.WebDav
{
    /// <summary>
    /// Remembers the remote folders known to exist (keyed by their root-relative path), so a
    /// transfer asks the server about each folder only once.
    /// </summary>
    public class WebDavFolderManager
    {
        private readonly ConcurrentDictionary<string, WebDavFolder> folders = new ConcurrentDictionary<string, WebDavFolder>();

        public bool DirectoryExists(string remotePath)
        {
            return remotePath != null && folders.ContainsKey(remotePath);
        }

        public void Add(string remotePath, WebDavFolder folder)
        {
            folders[remotePath] = folder;
        }

        /// <summary>
        /// The local path of an (unescaped) remote path below the root: its "/"-separated segments
        /// combined under <paramref name="localBase"/>.
        /// </summary>
        public static string ConvertToLocalPath(string localBase, string remotePath)
        {
            var path = localBase ?? string.Empty;
            foreach (var segment in (remotePath ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path = Path.Combine(path, segment);
            }
            return path;
        }
    }
}
