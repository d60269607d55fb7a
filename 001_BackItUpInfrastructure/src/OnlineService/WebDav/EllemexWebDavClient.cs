using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BackItUp.NLogger;
using WebDav;

namespace BackItUp.OnlineService.WebDav
{
    /// <summary>
    /// WebDAV client over System.Net.Http (PROPFIND, MKCOL, PUT, GET) for one account.
    /// The root is <c>new Uri(BaseAddress, RootDirectory)</c>. A path argument may be an absolute
    /// http(s) URI (used as it is), a server-absolute path starting with the root's path (a href as
    /// the server sends it), or a path relative to the root ("/a/b/"); paths are already escaped.
    /// Credentials are sent as HTTP Basic with every request.
    /// </summary>
    public class EllemexWebDavClient
    {
        private static readonly XNamespace Dav = "DAV:";
        private static readonly XName[] ListProperties =
            { Dav + "resourcetype", Dav + "getcontentlength", Dav + "creationdate", Dav + "getlastmodified" };
        private static readonly XName[] QuotaProperties = { Dav + "quota-used-bytes", Dav + "quota-available-bytes" };

        private readonly ILog logger = LogHelper.OnlineLogger;
        private readonly HttpClient httpClient;
        private readonly TimeSpan timeout;

        public EllemexWebDavClient(WebDavClientParams clientParams)
        {
            ClientParams = clientParams;
            timeout = clientParams.Timeout ?? WebDavConstant.DEFAULT_TIMEOUT;
            httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            var credential = clientParams.Credentials?.GetCredential(clientParams.BaseAddress, "Basic");
            if (credential != null && !string.IsNullOrEmpty(credential.UserName))
            {
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
        }

        public WebDavClientParams ClientParams { get; private set; }

        private Uri RootUri
        {
            get
            {
                var root = new Uri(ClientParams.BaseAddress, ClientParams.RootDirectory);
                return root.AbsoluteUri.EndsWith("/") ? root : new Uri(root.AbsoluteUri + "/");
            }
        }

        /// <summary>
        /// PROPFIND Depth 0 on the root asking for the RFC 4331 quota properties; the resource holds
        /// those the server knows (none on servers without quota). Null when the server refuses.
        /// </summary>
        public async Task<WebDavResource> GetServiceInfoAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            var resources = await PropFindAsync(RootUri, "0", QuotaProperties, cancellationTokenSource).ConfigureAwait(false);
            return resources?.FirstOrDefault();
        }

        /// <summary>
        /// PROPFIND Depth 1: the resource itself and its children; empty when the server refuses.
        /// </summary>
        public async Task<IReadOnlyList<WebDavResource>> ListDirectoryWithReturnedContentAsync(string path, CancellationTokenSource cancellationTokenSource = null)
        {
            return await PropFindAsync(Resolve(path), "1", ListProperties, cancellationTokenSource).ConfigureAwait(false)
                ?? new List<WebDavResource>();
        }

        /// <summary>
        /// True when a PROPFIND Depth 0 on the path succeeds (any refusal, e.g. 404 or 401, is false).
        /// </summary>
        public async Task<bool> FileExistsAsync(string path, CancellationTokenSource cancellationTokenSource = null)
        {
            var request = CreatePropFind(Resolve(path), "0", ListProperties);
            using (var response = await SendAsync(request, cancellationTokenSource, true).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// MKCOL; the parent must exist. An existing folder answers 405.
        /// </summary>
        public async Task<WebDavResponse> CreateDirectoryAsync(string path, CancellationTokenSource cancellationTokenSource = null)
        {
            var request = new HttpRequestMessage(new HttpMethod("MKCOL"), Resolve(path));
            using (var response = await SendAsync(request, cancellationTokenSource, true).ConfigureAwait(false))
            {
                return ToWebDavResponse(response);
            }
        }

        /// <summary>
        /// PUT of a local file into the remote folder, under its own (escaped) file name.
        /// </summary>
        public async Task<WebDavResponse> UploadFileToDirectoryAsync(string localFilePath, string remoteDirectory, CancellationTokenSource cancellationTokenSource = null)
        {
            var target = Resolve(remoteDirectory).Append(Uri.EscapeDataString(Path.GetFileName(localFilePath)));
            using (var stream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var request = new HttpRequestMessage(HttpMethod.Put, target) { Content = new StreamContent(stream) };
                request.Content.Headers.ContentLength = stream.Length;
                using (var response = await SendAsync(request, cancellationTokenSource, false).ConfigureAwait(false))
                {
                    logger.DebugFormat("WebDAV PUT {0}: {1}", target.AbsolutePath, (int)response.StatusCode);
                    return ToWebDavResponse(response);
                }
            }
        }

        /// <summary>
        /// GET of a remote file into localDirectory/localFileName (folder created when missing,
        /// file replaced). Failures come back in the result, a partial file is deleted.
        /// </summary>
        public async Task<WebDavResult> DownloadFileToDirectoryAsync(string remotePath, string localDirectory, string localFileName, CancellationTokenSource cancellationTokenSource = null)
        {
            var localPath = Path.Combine(localDirectory, localFileName);
            var fileCreated = false;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Resolve(remotePath));
                using (var response = await SendAsync(request, cancellationTokenSource, true).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return WebDavErrorHandler.WrapWebDavError(WebDavError.IOError, ToWebDavResponse(response), null, cancellationTokenSource);
                    }
                    Directory.CreateDirectory(localDirectory);
                    using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var file = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                    {
                        fileCreated = true;
                        await body.CopyToAsync(file, 81920, Token(cancellationTokenSource)).ConfigureAwait(false);
                    }
                    return new WebDavResult(WebDavError.OK, ToWebDavResponse(response));
                }
            }
            catch (Exception ex)
            {
                logger.Debug("WebDAV GET " + remotePath + " failed", ex);
                if (fileCreated)
                {
                    try { File.Delete(localPath); } catch (IOException) { }
                }
                return WebDavErrorHandler.WrapWebDavError(WebDavError.IOError, null, ex, cancellationTokenSource);
            }
        }

        private Uri Resolve(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return RootUri;
            }
            Uri absolute;
            if (!path.StartsWith("/") && Uri.TryCreate(path, UriKind.Absolute, out absolute))
            {
                return absolute;
            }
            var rootPath = RootUri.AbsolutePath.TrimEnd('/');
            if (path == rootPath || path.StartsWith(rootPath + "/"))
            {
                return new Uri(RootUri, path);
            }
            return RootUri.Append(path);
        }

        private async Task<List<WebDavResource>> PropFindAsync(Uri uri, string depth, XName[] properties, CancellationTokenSource cancellationTokenSource)
        {
            var request = CreatePropFind(uri, depth, properties);
            using (var response = await SendAsync(request, cancellationTokenSource, true).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    logger.DebugFormat("WebDAV PROPFIND {0}: {1}", uri.AbsolutePath, (int)response.StatusCode);
                    return null;
                }
                // Read as bytes: the XML declares its encoding (Mono rejects a quoted charset header).
                using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    return XDocument.Load(body).Root.Elements(Dav + "response").Select(ParseResponse).ToList();
                }
            }
        }

        private static HttpRequestMessage CreatePropFind(Uri uri, string depth, XName[] properties)
        {
            var body = new XDocument(new XElement(Dav + "propfind", new XAttribute(XNamespace.Xmlns + "D", Dav.NamespaceName),
                new XElement(Dav + "prop", properties.Select(p => new XElement(p)))));
            var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), uri)
            {
                Content = new StringContent(body.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/xml")
            };
            request.Headers.Add("Depth", depth);
            return request;
        }

        /// <summary>
        /// One multistatus response element; only properties in a 2xx propstat are taken.
        /// </summary>
        private static WebDavResource ParseResponse(XElement response)
        {
            var properties = response.Elements(Dav + "propstat")
                .Where(ps => IsSuccessStatus((string)ps.Element(Dav + "status")))
                .SelectMany(ps => ps.Elements(Dav + "prop").Elements())
                .ToList();
            var resource = new WebDavResource
            {
                Uri = (string)response.Element(Dav + "href"),
                Properties = properties.Select(p => new WebDavProperty(p.Name, p.Value)).ToList()
            };
            foreach (var property in properties)
            {
                var name = property.Name.Namespace == Dav ? property.Name.LocalName : null;
                long length;
                DateTimeOffset date;
                if (name == "resourcetype")
                {
                    resource.IsCollection = property.Element(Dav + "collection") != null;
                }
                else if (name == "getcontentlength" && long.TryParse(property.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out length))
                {
                    resource.ContentLength = length;
                }
                else if ((name == "creationdate" || name == "getlastmodified")
                         && DateTimeOffset.TryParse(property.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date))
                {
                    if (name == "creationdate") resource.CreationDate = date.LocalDateTime;
                    else resource.LastModifiedDate = date.LocalDateTime;
                }
            }
            return resource;
        }

        private static bool IsSuccessStatus(string status)
        {
            // "HTTP/1.1 200 OK"; a propstat without status is taken as success.
            var parts = (status ?? "HTTP/1.1 200").Split(' ');
            return parts.Length > 1 && parts[1].StartsWith("2");
        }

        /// <summary>
        /// Sends the request; with <paramref name="limited"/> the answer's headers must arrive within
        /// the timeout (the body is then read without limit).
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationTokenSource cancellationTokenSource, bool limited)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(Token(cancellationTokenSource)))
            {
                if (limited)
                {
                    linked.CancelAfter(timeout);
                }
                return await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            }
        }

        private static CancellationToken Token(CancellationTokenSource cancellationTokenSource)
        {
            return cancellationTokenSource?.Token ?? CancellationToken.None;
        }

        private static WebDavResponse ToWebDavResponse(HttpResponseMessage response)
        {
            return new WebDavResponse((int)response.StatusCode, response.ReasonPhrase);
        }
    }
}
