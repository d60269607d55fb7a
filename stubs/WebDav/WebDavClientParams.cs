// Stand-in for WebDav.Client's WebDavClientParams (third-party library, not served on NuGet).
using System;
using System.Net;

namespace WebDav
{
    /// <summary>
    /// Connection settings of one WebDAV account. BaseAddress always ends with "/" and
    /// RootDirectory is never null and has no leading "/", so that both
    /// <c>new Uri(BaseAddress, RootDirectory)</c> and appending RootDirectory to BaseAddress name
    /// the same folder below the base address.
    /// </summary>
    public class WebDavClientParams
    {
        private Uri baseAddress;
        private string rootDirectory = string.Empty;

        public Uri BaseAddress
        {
            get { return baseAddress; }
            set { baseAddress = value == null || value.AbsoluteUri.EndsWith("/") ? value : new Uri(value.AbsoluteUri + "/"); }
        }

        public ICredentials Credentials { get; set; }

        public string RootDirectory
        {
            get { return rootDirectory; }
            set { rootDirectory = (value ?? string.Empty).TrimStart('/'); }
        }

        public TimeSpan? Timeout { get; set; }
    }
}
