// Stand-in for the WebDav.Client.Helpers helper class of the WebDAV client library (third-party,
// not served on NuGet).
using System;
using System.Linq;

namespace WebDav.Client.Helpers
{
    public static class WebDavHelper
    {
        /// <summary>
        /// The server-absolute, still escaped path of <paramref name="pathOrUri"/>: an absolute http(s)
        /// URI gives its path, a path starting with "/" is returned as it is, any other path is taken
        /// relative to <paramref name="root"/>.
        /// </summary>
        public static string GetRelatedUri(string root, string pathOrUri)
        {
            if (string.IsNullOrEmpty(pathOrUri) || pathOrUri.StartsWith("/"))
            {
                return pathOrUri;
            }
            Uri uri;
            if (Uri.TryCreate(pathOrUri, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http"))
            {
                return uri.AbsolutePath;
            }
            return new Uri(new Uri(root), pathOrUri).AbsolutePath;
        }

        /// <summary>
        /// The unescaped last segment of the resource's href (resolved against <paramref name="root"/>).
        /// </summary>
        public static string GetDisplayName(Uri root, WebDavResource resource)
        {
            var path = new Uri(root, resource.Uri).AbsolutePath;
            var last = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            return last == null ? string.Empty : Uri.UnescapeDataString(last);
        }
    }
}
