// Stand-in for WebDav.Client's WebDavResponse (third-party library, not served on NuGet).
namespace WebDav
{
    /// <summary>
    /// The HTTP status of one WebDAV request; every 2xx (incl. 207 Multi-Status) is a success.
    /// </summary>
    public class WebDavResponse
    {
        public WebDavResponse(int statusCode, string description = null)
        {
            StatusCode = statusCode;
            Description = description;
        }

        public int StatusCode { get; private set; }
        public string Description { get; private set; }
        public bool IsSuccessful
        {
            get { return StatusCode >= 200 && StatusCode <= 299; }
        }

        public override string ToString()
        {
            return string.Format("WebDAV response - StatusCode: {0}, Description: {1}", StatusCode, Description);
        }
    }
}
