using System;

namespace BackItUp.OnlineService.WebDav.Model
{
    /// <summary>
    /// A remote folder, by its URI.
    /// </summary>
    public class WebDavFolder
    {
        public WebDavFolder(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }
}
