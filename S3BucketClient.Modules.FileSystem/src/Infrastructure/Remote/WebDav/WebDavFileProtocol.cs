/*
 * Implements remote file operations against a WebDAV server by turning each call into HTTP
 * requests on one shared HttpClient: PROPFIND for listing and stat, GET for downloads and range
 * reads, then PUT, MKCOL, DELETE and MOVE. Every request runs inside RetryAsync, which repeats an
 * attempt when IsConnectionFailure judges the exception transient. EnsureSuccessAsync turns error
 * statuses into file system exceptions, or into retryable HttpRequestExceptions for gateway and
 * overload responses. Paths become URIs under a base that always ends in a slash; FileUri and
 * DirectoryUri differ only in the trailing slash. Instances are created only through ConnectAsync,
 * which checks the root first.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using Strings = S3BucketClient.Modules.FileSystem.Resources.Strings;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpRequestException = System.Net.Http.HttpRequestException;
using HttpRequestError = System.Net.Http.HttpRequestError;
using SocketException = System.Net.Sockets.SocketException;
using SocketError = System.Net.Sockets.SocketError;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote.WebDav;

/// <summary>
/// WebDAV client protocol over <see cref="HttpClient"/>: PROPFIND listing and stat (Depth 0/1,
/// namespace <c>DAV:</c>), GET downloads and partial GET range reads, PUT uploads, MKCOL
/// directory creation, DELETE, and MOVE renames. Server certificates are evaluated by the
/// server trust session, and the connection is validated with a <c>PROPFIND</c> of the root.
/// Transient network failures (connection errors, server-overloaded responses) are retried
/// with bounded backoff; certificate rejections are never retried.
/// </summary>
public sealed class WebDavFileProtocol : IRemoteFileProtocol, IAsyncDisposable
{
    // Only connection establishment has a bounded timeout; requests run until cancelled.
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    // WebDAV RFC-defined methods.
    private static readonly XNamespace Dav = "DAV:";
    /// <summary>
    /// HttpMethod has no predefined members for these WebDAV verbs, so they are built from their
    /// names once and shared by every request.
    /// </summary>
    private static readonly HttpMethod PropFind = new("PROPFIND");
    private static readonly HttpMethod MkCol = new("MKCOL");
    private static readonly HttpMethod Move = new("MOVE");

    // Bounded-exponential retry/backoff for transient connectivity failures
    // (HttpRequestError.ConnectionError/502-series). Non-recoverable
    // failures (certificate rejection, 401, 403) propagate unchanged.
    private const int MaxAttempts = 3;
    /// <summary>
    /// Used for the download and upload file streams, the upload StreamContent, and the discard
    /// buffer in SkipAsync.
    /// </summary>
    private const int CopyBufferSize = 64 * 1024;
    /// <summary>
    /// Asks only for the four properties that ParseMultiStatus reads: collection type, length,
    /// modification time and entity tag.
    /// </summary>
    private const string PropFindBody =
        """<?xml version="1.0" encoding="utf-8"?><d:propfind xmlns:d="DAV:"><d:prop><d:resourcetype/><d:getcontentlength/><d:getlastmodified/><d:getetag/></d:prop></d:propfind>""";
    /// <summary>
    /// Always ends in a slash, so relative paths resolve beneath it instead of replacing its last
    /// segment.
    /// </summary>
    private readonly Uri _baseUri;
    private readonly HttpClient _http;
    private readonly ServerTrustSession _trust;
    private readonly ILogger _logger;
    /// <summary>
    /// Set to true only while ConnectAsync runs its root check, and cleared once that check
    /// succeeds.
    /// </summary>
    private bool _connecting;

    private WebDavFileProtocol(WebDavOptions options, ServerTrustSession trust, ILogger logger)
    {
        _baseUri = EnsureTrailingSlash(options.Url);
        _logger = logger;
        _trust = trust;
        Description = _baseUri.GetLeftPart(UriPartial.Authority);
        // One handler serves every request of this instance, and certificate checks are passed to
        // the trust session together with the base host and port.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = ConnectTimeout,
            // Reuse connections across the many small requests of directory
            // listings and stat calls (plus authentication handshakes).
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            MaxConnectionsPerServer = 8,
            AllowAutoRedirect = true,
            PreAuthenticate = true,
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                    _trust.EvaluateCertificate(_baseUri.Host, _baseUri.Port, certificate, errors)
            }
        };
        // With no user name the handler gets no credentials, and requests go out anonymously.
        if (!string.IsNullOrEmpty(options.UserName))
        {
            // A missing password becomes an empty string, so a user name alone still produces a
            // credential.
            handler.Credentials = new NetworkCredential(options.UserName, options.Password ?? "");
        }
        _http = new HttpClient(handler)
        {
            // Requests are bounded by their cancellation tokens instead of a client-wide timeout.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        // Added to the default headers, so it is sent with every request of this client.
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("S3BucketClient", "1.0"));
    }

    public string Description { get; }

    /// <summary>
    /// Establishes a server session, validating the connection with a Depth-0 <c>PROPFIND</c>
    /// of the root under the server trust flow. Throws <see cref="WebDavNotSupportedException"/>
    /// when the root is not a collection or does not answer with a DAV multi-status, and
    /// <see cref="WebDavAuthenticationException"/> on HTTP 401.
    /// </summary>
    public static Task<WebDavFileProtocol> ConnectAsync(
        WebDavOptions options,
        IServerTrustStore trustStore,
        IServerTrustPrompt? trustPrompt,
        ILogger logger,
        CancellationToken cancellationToken) =>
        ServerTrust.ConnectAsync(trustStore, trustPrompt, async (session, token) =>
        {
            // The object is built with the session that ServerTrust supplies, so the certificate
            // callback answers through that same session.
            var protocol = new WebDavFileProtocol(options, session, logger) { _connecting = true };
            try
            {
                // Depth 0 on "/" addresses the base URI itself. Self is null when no response in
                // the body matches the request path, and that case counts as not a collection.
                var root = (await protocol.PropFindAsync("/", "0", token)).Self;
                if (root is not { IsDirectory: true })
                {
                    throw new WebDavNotSupportedException(string.Format(Strings.WebDavRootNotCollection, options.Url));
                }
                protocol._connecting = false;
                return protocol;
            }
            catch
            {
                // Disposes the HttpClient and its handler before rethrowing, so a failed check
                // leaves no open connections behind.
                protocol.Dispose();
                throw;
            }
        }, cancellationToken);

    public async Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken cancellationToken)
    {
        // A Depth-1 PROPFIND returns the collection itself plus its direct members.
        // ParseMultiStatus has already split them apart.
        var result = await PropFindAsync(path, "1", cancellationToken);
        // Only a matched Self that is a plain file raises NotADirectory. When Self is null, the
        // children are still returned.
        if (result.Self is { IsDirectory: false })
        {
            throw FileSystemException.NotADirectory(path);
        }
        return result.Children;
    }

    public async Task<RemoteItem?> StatAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // A Depth-0 PROPFIND on a non-root path addresses the file URI without a trailing
            // slash.
            var item = (await PropFindAsync(path, "0", cancellationToken)).Self;
            // The name is taken from the requested path, not from the server href; for
            // "/docs/a.txt" it is "a.txt", and for the root it is empty.
            return item is null ? null : item with { Name = NameOf(path) };
        }
        catch (FileSystemException exception) when (exception.Error == FileSystemError.NotFound)
        {
            // A 404, 409 or 410 becomes "no such item" here instead of an exception; any other
            // failure still propagates.
            return null;
        }
    }

    public Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken) =>
        RetryAsync<int>(path, async token =>
        {
            // Checked inside the retry delegate, so an empty buffer sends no request at all.
            if (buffer.Length == 0)
            {
                return 0;
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, FileUri(path));
            // The range is inclusive at both ends: offset 100 with a 50-byte buffer asks for
            // bytes=100-149.
            request.Headers.Range = new RangeHeaderValue(offset, offset + buffer.Length - 1);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // This check must come before EnsureSuccessAsync, which would otherwise report 416 as
            // a generic I/O failure.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                return 0; // Range lies beyond the end of the resource.
            }
            await EnsureSuccessAsync(response, path, token);
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            // A 200 answer carries the whole resource from byte 0. When the offset is 0 the data
            // is already in place and nothing needs to be skipped.
            if (response.StatusCode != HttpStatusCode.PartialContent && offset > 0)
            {
                await SkipAsync(stream, offset, token); // The server ignored the Range header and sent the whole file.
            }
            var total = 0;
            // Keeps reading because a single stream read may return fewer bytes than requested.
            // The total can fall short of the buffer length only when the resource ends first.
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer[total..], token);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }, cancellationToken);

    public Task<RemoteItem> DownloadAsync(string path, string localPath, CancellationToken cancellationToken) =>
        RetryAsync<RemoteItem>(path, async token =>
        {
            // Reading only the headers lets the body stream straight into the file instead of
            // being buffered in memory.
            using var response = await _http.GetAsync(FileUri(path), HttpCompletionOption.ResponseHeadersRead, token);
            await EnsureSuccessAsync(response, path, token);
            // FileMode.Create truncates the file, so a retried attempt rewrites the local file
            // from the start.
            await using (var target = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None,
                CopyBufferSize, useAsync: true))
            {
                await response.Content.CopyToAsync(target, token);
            }
            // The size comes from the written file rather than from a header, after the using
            // block has flushed and closed it.
            var length = new FileInfo(localPath).Length;
            // When the server sends no Last-Modified header, the time of the download is used
            // instead.
            var lastModified = response.Content.Headers.LastModified ?? DateTimeOffset.UtcNow;
            var eTag = NormalizeETag(response.Headers.ETag?.Tag);
            return new RemoteItem(NameOf(path), IsDirectory: false, length, lastModified, eTag);
        }, cancellationToken);

    public Task<RemoteItem> UploadAsync(string localPath, string path, CancellationToken cancellationToken) =>
        UploadAsync(() => new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            CopyBufferSize, useAsync: true), path, cancellationToken);

    /// <inheritdoc />
    public async Task<RemoteItem> UploadAsync(Func<Stream> openSource, string path, CancellationToken cancellationToken)
    {
        // Captured from inside the retry delegate, so it holds the source length of the last
        // attempt.
        var length = 0L;
        var eTag = await RetryAsync(path, async token =>
        {
            // openSource is called once per attempt, which gives each retry a fresh stream
            // positioned at its start.
            await using var source = openSource();
            length = source.Length;
            using var content = new StreamContent(source, CopyBufferSize);
            // An explicit length lets the request go out with a Content-Length instead of chunked
            // encoding; the source stream must therefore support Length.
            content.Headers.ContentLength = source.Length;
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var response = await _http.PutAsync(FileUri(path), content, token);
            await EnsureSuccessAsync(response, path, token);
            return NormalizeETag(response.Headers.ETag?.Tag);
        }, cancellationToken);
        // A Stat after the upload supplies server-side values. Only when Stat finds nothing is an
        // item built from the local length, the current time and the PUT response ETag.
        return await StatAsync(path, cancellationToken) ?? new RemoteItem(NameOf(path), IsDirectory: false,
            length, DateTimeOffset.UtcNow, eTag);
    }

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RetryAsync<bool>(path, async token =>
        {
            // MKCOL goes to the slash-terminated collection URI. A 409 for a missing parent
            // reaches EnsureSuccessAsync and is reported as NotFound.
            using var request = new HttpRequestMessage(MkCol, DirectoryUri(path));
            using var response = await _http.SendAsync(request, token);
            if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
            {
                throw FileSystemException.AlreadyExists(path); // 405: resource already exists.
            }
            await EnsureSuccessAsync(response, path, token);
            return true;
        }, cancellationToken);

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) =>
        DeleteAsync(DirectoryUri(path), path, cancellationToken);

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken) =>
        DeleteAsync(FileUri(path), path, cancellationToken);

    public Task RenameAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken) =>
        RetryAsync<bool>(sourcePath, async token =>
        {
            // The Stat decides whether both URIs get a trailing slash. A missing source counts as
            // a file, so the MOVE's 404 is reported as NotFound.
            var isDirectory = (await StatAsync(sourcePath, token))?.IsDirectory == true;
            using var request = new HttpRequestMessage(Move, isDirectory ? DirectoryUri(sourcePath) : FileUri(sourcePath));
            request.Headers.Add("Destination",
                (isDirectory ? DirectoryUri(destinationPath) : FileUri(destinationPath)).AbsoluteUri);
            // T lets the server replace an existing destination; F makes it answer 412 when the
            // destination exists.
            request.Headers.Add("Overwrite", replaceExisting ? "T" : "F");
            using var response = await _http.SendAsync(request, token);
            if (response.StatusCode == HttpStatusCode.PreconditionFailed)
            {
                throw FileSystemException.AlreadyExists(destinationPath); // Overwrite: F and destination exists.
            }
            await EnsureSuccessAsync(response, sourcePath, token);
            return true;
        }, cancellationToken);

    public ValueTask DisposeAsync()
    {
        // Disposal is synchronous underneath; the ValueTask only satisfies IAsyncDisposable.
        Dispose();
        return ValueTask.CompletedTask;
    }

    private void Dispose() => _http.Dispose();

    private async Task<PropFindResult> PropFindAsync(string path, string depth, CancellationToken cancellationToken)
    {
        // The root and Depth-1 listings address the collection URL; single-resource stats
        // address the resource URL.
        var uri = path.Trim('/').Length == 0 || depth == "1" ? DirectoryUri(path) : FileUri(path);
        return await RetryAsync(path, async token =>
        {
            // The request and its content are created inside the delegate, so each retry sends a
            // new message instead of one already sent.
            using var request = new HttpRequestMessage(PropFind, uri);
            request.Headers.Add("Depth", depth);
            request.Content = new StringContent(PropFindBody, Encoding.UTF8, "application/xml");
            using var response = await _http.SendAsync(request, token);
            if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
            {
                throw new WebDavNotSupportedException(string.Format(Strings.WebDavPropFindNotAllowed, uri)); // PROPFIND not allowed here.
            }
            await EnsureSuccessAsync(response, path, token);
            // A success code other than 207 means the server did not answer as WebDAV, for example
            // a web page served with 200.
            if (response.StatusCode != HttpStatusCode.MultiStatus)
            {
                throw new WebDavNotSupportedException(string.Format(Strings.WebDavNotMultiStatus, (int)response.StatusCode));
            }
            var document = await response.Content.ReadAsStringAsync(token);
            // Hrefs are resolved and matched against the URI the response came from; after an
            // automatic redirect this is the final location, not the one first requested.
            return ParseMultiStatus(document, response.RequestMessage?.RequestUri ?? uri);
        }, cancellationToken);
    }

    private Task DeleteAsync(Uri uri, string path, CancellationToken cancellationToken) =>
        RetryAsync<bool>(path, async token =>
        {
            using var response = await _http.DeleteAsync(uri, token);
            await EnsureSuccessAsync(response, path, token);
            return true;
        }, cancellationToken);

    private async Task<T> RetryAsync<T>(string path, Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        // The loop has no exit condition: it ends either by returning a result or by an exception
        // escaping the filter.
        for (var attempt = 1; ; attempt++)
        {
            // Cancellation is checked before each attempt, including after a backoff delay.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Example: IOException on attempt 1, wait, IOException on attempt 2, wait, then on
                // attempt 3 the filter is false because attempt < 3 fails, and the exception
                // propagates.
                return await operation(cancellationToken);
            }
            catch (Exception exception) when (attempt < MaxAttempts &&
                                              !cancellationToken.IsCancellationRequested &&
                                              IsConnectionFailure(exception))
            {
                _logger.LogWarning("WebDAV operation failed on attempt {Attempt}; retrying: {Message}",
                    attempt, exception.Message);
                // The delay also observes the token, so cancelling during backoff ends the loop at
                // once.
                await Task.Delay(OpenFailureRetry.Delay(attempt), cancellationToken);
            }
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string path, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        // Gives messages such as "HTTP 403 Forbidden" for the cases that include it.
        var detail = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        switch (response.StatusCode)
        {
            case HttpStatusCode.NotFound:
            case HttpStatusCode.Conflict: // Missing parent collection behaves like missing resource.
            case HttpStatusCode.Gone:
                // All three statuses report the requested path as missing, which lets StatAsync
                // turn them into null.
                throw new FileSystemException(FileSystemError.NotFound, string.Format(Strings.ServerPathNotFound, path));
            case HttpStatusCode.Unauthorized:
                throw new WebDavAuthenticationException(string.Format(Strings.WebDavUnauthorized, detail));
            case HttpStatusCode.Forbidden:
                throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.ServerAccessDenied, path, detail));
            case HttpStatusCode.Locked:
                throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.WebDavLocked, path));
            case HttpStatusCode.InsufficientStorage:
                throw new FileSystemException(FileSystemError.IoError, string.Format(Strings.ServerNoSpace, path));
            case HttpStatusCode.BadGateway:
            case HttpStatusCode.ServiceUnavailable:
            case HttpStatusCode.GatewayTimeout:
                // Transient server overload: retry like a connection failure.
                throw new HttpRequestException(detail, null, response.StatusCode);
            default:
                throw new FileSystemException(FileSystemError.IoError, string.Format(Strings.ServerCommandFailed, detail, path));
        }
    }

    /// <summary>
    /// The arms are tested in order. The gateway-status arm must stay ahead of the general
    /// StatusCode arm, and the ConnectionError arm ahead of the catch-all HttpRequestException arm.
    /// </summary>
    private static bool IsConnectionFailure(Exception exception) => exception switch
    {
        ServerTrustException => false, // TLS validation verdicts are deterministic
        AuthenticationException => false,
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => false,
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => false,
        HttpRequestException { StatusCode: HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } => true,
        HttpRequestException { StatusCode: not null } => false,
        // Connection-class failures are retried, except a refused connection.
        HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } http =>
            http.InnerException is not SocketException { SocketErrorCode: SocketError.ConnectionRefused },
        HttpRequestException => true,
        IOException => true,
        TimeoutException => true,
        _ => false
    };

    private static async Task SkipAsync(Stream stream, long count, CancellationToken cancellationToken)
    {
        // Example: skipping 150000 bytes reads 65536, then 65536, then 18928. The cast is valid
        // because the request never exceeds the buffer length.
        byte[] buffer = new byte[CopyBufferSize];
        while (count > 0)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), cancellationToken);
            if (read == 0)
            {
                // An early end of stream stops the skip quietly; the caller's following read then
                // returns 0 bytes.
                return;
            }
            count -= read;
        }
    }

    /// <summary>
    /// Self is null when no response in the body matched the request path.
    /// </summary>
    internal sealed record PropFindResult(RemoteItem? Self, IReadOnlyList<RemoteItem> Children);

    private Uri FileUri(string path) => new(_baseUri, EscapePath(path.Trim('/')));
    private Uri DirectoryUri(string path)
    {
        var relative = path.Trim('/');
        // The root maps to the base URI itself, which already ends in a slash.
        return relative.Length == 0 ? _baseUri : new Uri(_baseUri, EscapePath(relative) + '/');
    }

    private static string EscapePath(string relative) =>
        string.Join('/', relative.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));

    private static Uri EnsureTrailingSlash(Uri uri) =>
        uri.AbsolutePath.EndsWith('/') ? uri : new UriBuilder(uri) { Path = uri.AbsolutePath + '/' }.Uri;

    private static string NameOf(string path)
    {
        // "/docs/a.txt" gives "a.txt", "/docs/sub/" gives "sub", "/" gives an empty string, and a
        // path without slashes is returned whole.
        var trimmed = path.TrimEnd('/');
        return trimmed[(trimmed.LastIndexOf('/') + 1)..];
    }

    private static string NormalizePath(string path)
    {
        // "/dav/docs/" becomes "/dav/docs"; a lone "/" is kept, and an empty path becomes "/", so
        // the two sides of the self match compare alike.
        var normalized = path.Length > 1 ? path.TrimEnd('/') : path;
        return normalized.Length == 0 ? "/" : normalized;
    }

    private static bool IsOk(string? status) =>
        status is null || status.Contains(" 200 ", StringComparison.Ordinal) || status.EndsWith(" 200", StringComparison.Ordinal);

    /// <summary>
    /// Parses a DAV multi-status body into a Depth 0/1 listing: the response whose path matches
    /// the request URI is the requested resource itself; the other responses are its children.
    /// Only property groups with a <c>200</c> status (or no status) are used. Responses without
    /// an <c>href</c> are skipped; a body that is not well-formed XML is reported as not
    /// supported.
    /// </summary>
    internal static PropFindResult ParseMultiStatus(string xml, Uri requestUri)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(xml);
        }
        catch (XmlException exception)
        {
            // Malformed XML is reported like a non-multistatus answer, with the parser message in
            // place of a status code.
            throw new WebDavNotSupportedException(string.Format(Strings.WebDavNotMultiStatus, exception.Message));
        }

        var requestPath = NormalizePath(requestUri.AbsolutePath);
        RemoteItem? self = null;
        var children = new List<RemoteItem>();
        // Elements are matched by the DAV: namespace, not by prefix. Descendants finds response
        // elements at any depth under the root.
        foreach (var responseElement in document.Descendants(WebDavFileProtocol.Dav + "response"))
        {
            var href = responseElement.Element(WebDavFileProtocol.Dav + "href")?.Value.Trim();
            if (string.IsNullOrEmpty(href))
            {
                continue;
            }
            // Absolute http or https hrefs are used as given; a server-relative href such as
            // "/dav/docs/a%20b.txt" is resolved against the request URI.
            var hrefUri = Uri.TryCreate(href, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? absolute : new Uri(requestUri, href);
            var itemPath = NormalizePath(hrefUri.AbsolutePath);
            // Properties from every successful propstat are merged into one flat list, and failed
            // groups such as 404 are dropped.
            var successfulProperties = responseElement.Elements(WebDavFileProtocol.Dav + "propstat")
                .Where(propstat => IsOk(propstat.Element(WebDavFileProtocol.Dav + "status")?.Value))
                .Select(propstat => propstat.Element(WebDavFileProtocol.Dav + "prop"))
                .Where(prop => prop is not null)
                .SelectMany(prop => prop!.Elements())
                .ToList();
            var isDirectory = successfulProperties.Any(property =>
                property.Name == WebDavFileProtocol.Dav + "resourcetype" && property.Element(WebDavFileProtocol.Dav + "collection") is not null);
            var item = new RemoteItem(
                Name: Uri.UnescapeDataString(itemPath.TrimEnd('/')[(itemPath.TrimEnd('/').LastIndexOf('/') + 1)..]),
                IsDirectory: isDirectory,
                Size: isDirectory ? 0 : (long.TryParse(Property(successfulProperties, "getcontentlength"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var length) ? length : 0),
                LastModified: DateTimeOffset.TryParse(Property(successfulProperties, "getlastmodified"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces, out var modified)
                    ? modified.ToUniversalTime()
                    : DateTimeOffset.UnixEpoch,
                // No getetag means the host supports no entity revision: fallback token from content facts.
                VersionToken: isDirectory ? null :
                    NormalizeETag(Property(successfulProperties, "getetag"))
                    ?? RemoteItem.SizeAndTime(
                        long.TryParse(Property(successfulProperties, "getcontentlength"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fallbackLength) ? fallbackLength : 0,
                        DateTimeOffset.TryParse(Property(successfulProperties, "getlastmodified"), CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces, out var fallbackModified)
                            ? fallbackModified.ToUniversalTime()
                            : DateTimeOffset.UnixEpoch)
            );
            // Both sides are unescaped before comparing, so "/dav/my%20docs" matches "/dav/my
            // docs". The comparison is case-sensitive.
            if (string.Equals(Uri.UnescapeDataString(itemPath), Uri.UnescapeDataString(requestPath), StringComparison.Ordinal))
            {
                self = item;
            }
            else if (item.Name.Length > 0)
            {
                children.Add(item);
            }
        }
        return new PropFindResult(self, children);
    }

    private static string? Property(IEnumerable<XElement> properties, string name) =>
        properties.FirstOrDefault(property => property.Name == WebDavFileProtocol.Dav + name)?.Value.Trim() is { Length: > 0 } value ? value : null;

    // Strip the weak marker and quotes from any vendor's opaque tag so "W/\"abc\"" and "abc",
    // as well as "\"abc\"" and "abc", compare equal.
    private static string? NormalizeETag(string? eTag)
    {
        // A blank or whitespace-only tag gives null, which lets ParseMultiStatus fall back to the
        // size-and-time token.
        if (string.IsNullOrWhiteSpace(eTag))
        {
            return null;
        }
        var normalized = eTag.Trim();
        // The weak marker is removed only when "W/" in that exact case begins the trimmed tag.
        if (normalized.StartsWith("W/", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }
        return normalized.Trim('"');
    }
}
