using System;

namespace BackItUp.OnlineService.WebDav
{
    public static class WebDavUriExtension
    {
        /// <summary>
        /// Appends the segments (already escaped; null or empty ones are skipped) with a single "/"
        /// between each; a trailing "/" of the last segment is kept.
        /// </summary>
        public static Uri Append(this Uri uri, params string[] segments)
        {
            var text = uri.AbsoluteUri;
            foreach (var segment in segments ?? new string[0])
            {
                if (string.IsNullOrEmpty(segment) || segment == "/")
                {
                    continue;
                }
                text = text.TrimEnd('/') + "/" + segment.TrimStart('/');
            }
            return new Uri(text);
        }
    }
}
