// Stand-in for WebDav.Client's WebDavResource and WebDavProperty (third-party library, not served on NuGet).
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace WebDav
{
    /// <summary>
    /// One resource of a PROPFIND answer. Uri is the href exactly as the server sent it.
    /// </summary>
    public class WebDavResource
    {
        public string Uri { get; set; }
        public long? ContentLength { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? LastModifiedDate { get; set; }
        public bool IsCollection { get; set; }
        public IReadOnlyCollection<WebDavProperty> Properties { get; set; } = new List<WebDavProperty>();
    }

    /// <summary>
    /// A property the server answered with success; Value is the element's text.
    /// </summary>
    public class WebDavProperty
    {
        public WebDavProperty(XName name, string value)
        {
            Name = name;
            Value = value;
        }

        public XName Name { get; private set; }
        public string Value { get; private set; }
    }
}
