using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Logging;
using S3BucketClient.Adapters.WebDav.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Mounting.Contracts;

namespace S3BucketClient.Adapters.WebDav;

/// <summary>
/// One served bucket: an HttpListener on a loopback prefix answering the WebDAV class 1 methods a
/// file manager uses (OPTIONS, PROPFIND, GET with Range, PUT, DELETE, MKCOL, MOVE) from the
/// IBucketFileSystem. Unmounting stops the listener.
/// </summary>
internal sealed class WebDavServer : IMountSession
{
    private const int ChunkSize = 1024 * 1024;
    private const string AllowedMethods = "OPTIONS, PROPFIND, GET, PUT, DELETE, MKCOL, MOVE";
    private const string DavNamespace = "DAV:";
    private readonly IBucketFileSystem _fileSystem;
    private readonly ILogger _logger;
    private readonly HttpListener _listener = new();
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>The prefix's path, e.g. "/" or "/bucket/", which every request path starts with.</summary>
    private readonly string _basePath;
    private int _stopped;

    public WebDavServer(IBucketFileSystem fileSystem, string prefix, ILogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        Location = prefix;
        _basePath = new Uri(prefix).AbsolutePath;
        _listener.Prefixes.Add(prefix);
    }

    public string Location { get; }

    public Task Completion => _completion.Task;

    /// <summary>Starts listening; a port that cannot be bound throws an IOException.</summary>
    public void Start()
    {
        try
        {
            _listener.Start();
        }
        catch (HttpListenerException ex)
        {
            throw new IOException(string.Format(Strings.ListenFailed, Location, ex.Message), ex);
        }

        _ = AcceptLoopAsync();
    }

    public Task UnmountAsync()
    {
        if (Interlocked.Exchange(ref _stopped, 1) == 0)
            _listener.Close();

        return Completion;
    }

    public async ValueTask DisposeAsync() => await UnmountAsync();

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                // Requests run side by side; the file system takes concurrent calls.
                _ = Task.Run(() => HandleAsync(context));
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
        {
            // The listener was closed: the mount has ended.
        }
        finally
        {
            Interlocked.Exchange(ref _stopped, 1);
            _completion.TrySetResult();
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = ToPath(request.Url!.AbsolutePath);
            if (path is null)
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            else if (IsWrite(request.HttpMethod) && _fileSystem.IsReadOnly)
            {
                response.StatusCode = (int)HttpStatusCode.Forbidden;
            }
            else
            {
                await (request.HttpMethod switch
                {
                    "OPTIONS" => OptionsAsync(response),
                    "PROPFIND" => PropFindAsync(request, response, path),
                    "GET" => GetAsync(request, response, path),
                    "PUT" => PutAsync(request, response, path),
                    "DELETE" => DeleteAsync(response, path),
                    "MKCOL" => MkColAsync(response, path),
                    "MOVE" => MoveAsync(request, response, path),
                    _ => NotAllowedAsync(response),
                });
            }
        }
        catch (FileSystemException ex)
        {
            TrySetStatus(response, ex.Error switch
            {
                FileSystemError.NotFound => HttpStatusCode.NotFound,
                FileSystemError.AlreadyExists => HttpStatusCode.PreconditionFailed,
                FileSystemError.AccessDenied => HttpStatusCode.Forbidden,
                FileSystemError.NotADirectory or FileSystemError.IsADirectory or FileSystemError.DirectoryNotEmpty => HttpStatusCode.Conflict,
                FileSystemError.InvalidPath => HttpStatusCode.BadRequest,
                FileSystemError.NotSupported => HttpStatusCode.NotImplemented,
                _ => HttpStatusCode.InternalServerError,
            });
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away mid-transfer.
        }
        catch (Exception ex)
        {
            _logger.LogError(_fileSystem.LogException(ex), "Unexpected error serving a WebDAV request.");
            TrySetStatus(response, HttpStatusCode.InternalServerError);
        }
        finally
        {
            try
            {
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException)
            {
            }
        }
    }

    private static Task OptionsAsync(HttpListenerResponse response)
    {
        response.AddHeader("DAV", "1");
        response.AddHeader("Allow", AllowedMethods);
        response.AddHeader("MS-Author-Via", "DAV");
        response.StatusCode = (int)HttpStatusCode.OK;
        return Task.CompletedTask;
    }

    private static Task NotAllowedAsync(HttpListenerResponse response)
    {
        response.AddHeader("Allow", AllowedMethods);
        response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Answers every live property (the request body is not read: allprop). Depth 0 describes the
    /// resource alone; any other depth adds a collection's direct children.
    /// </summary>
    private async Task PropFindAsync(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        var entry = await _fileSystem.GetEntryAsync(path, CancellationToken.None);
        if (entry is null)
        {
            response.StatusCode = (int)HttpStatusCode.NotFound;
            return;
        }

        var entries = new List<FileSystemEntry> { entry };
        if (entry.IsDirectory && request.Headers["Depth"]?.Trim() != "0")
            entries.AddRange(await _fileSystem.ListDirectoryAsync(path, CancellationToken.None));

        var body = new MemoryStream();
        using (var xml = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            xml.WriteStartElement("D", "multistatus", DavNamespace);
            foreach (var item in entries)
            {
                xml.WriteStartElement("response", DavNamespace);
                xml.WriteElementString("href", DavNamespace, ToHref(item.Path, item.IsDirectory));
                xml.WriteStartElement("propstat", DavNamespace);
                xml.WriteStartElement("prop", DavNamespace);
                xml.WriteElementString("displayname", DavNamespace, item.Path == PathPolicy.RootDirectory ? _fileSystem.VolumeLabel : item.Name);
                xml.WriteStartElement("resourcetype", DavNamespace);
                if (item.IsDirectory)
                    xml.WriteElementString("collection", DavNamespace, "");
                xml.WriteEndElement();
                xml.WriteElementString("getlastmodified", DavNamespace, item.LastModified.ToString("R", CultureInfo.InvariantCulture));
                if (!item.IsDirectory)
                {
                    xml.WriteElementString("getcontentlength", DavNamespace, item.Size.ToString(CultureInfo.InvariantCulture));
                    xml.WriteElementString("getcontenttype", DavNamespace, "application/octet-stream");
                    if (item.ETag is { Length: > 0 } etag)
                        xml.WriteElementString("getetag", DavNamespace, Quote(etag));
                }

                xml.WriteEndElement();
                xml.WriteElementString("status", DavNamespace, "HTTP/1.1 200 OK");
                xml.WriteEndElement();
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        response.StatusCode = 207;
        response.ContentType = "application/xml; charset=utf-8";
        response.ContentLength64 = body.Length;
        body.Position = 0;
        await body.CopyToAsync(response.OutputStream);
    }

    /// <summary>
    /// A file's bytes, or one range of them (Range: bytes=first-last, first- or -suffix); a
    /// collection answers with a plain HTML index, for a browser opening the location.
    /// </summary>
    private async Task GetAsync(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        var entry = await _fileSystem.GetEntryAsync(path, CancellationToken.None);
        if (entry is null)
        {
            response.StatusCode = (int)HttpStatusCode.NotFound;
            return;
        }

        if (entry.IsDirectory)
        {
            await WriteIndexAsync(response, entry);
            return;
        }

        long start = 0, end = entry.Size - 1;
        response.AddHeader("Accept-Ranges", "bytes");
        response.AddHeader("Last-Modified", entry.LastModified.ToString("R", CultureInfo.InvariantCulture));
        if (entry.ETag is { Length: > 0 } etag)
            response.AddHeader("ETag", Quote(etag));

        if (request.Headers["Range"] is { } range)
        {
            if (!TryParseRange(range, entry.Size, out start, out end))
            {
                response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                response.AddHeader("Content-Range", $"bytes */{entry.Size}");
                return;
            }

            response.StatusCode = (int)HttpStatusCode.PartialContent;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{entry.Size}");
        }
        else
        {
            response.StatusCode = (int)HttpStatusCode.OK;
        }

        response.ContentType = "application/octet-stream";
        response.ContentLength64 = end - start + 1;
        if (response.ContentLength64 == 0)
            return;

        var handle = await _fileSystem.OpenFileAsync(path, FileOpenOptions.ReadExisting, CancellationToken.None);
        try
        {
            var buffer = new byte[ChunkSize];
            for (var position = start; position <= end;)
            {
                var read = await _fileSystem.ReadAsync(handle, position, buffer.AsMemory(0, (int)Math.Min(buffer.Length, end - position + 1)), CancellationToken.None);
                if (read <= 0)
                    break;

                await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
                position += read;
            }
        }
        finally
        {
            await _fileSystem.CloseAsync(handle, CancellationToken.None);
        }
    }

    private async Task PutAsync(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        var existing = await _fileSystem.GetEntryAsync(path, CancellationToken.None);
        if (existing is { IsDirectory: true })
        {
            response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
            return;
        }

        if (!await ParentExistsAsync(path))
        {
            response.StatusCode = (int)HttpStatusCode.Conflict;
            return;
        }

        var handle = await _fileSystem.OpenFileAsync(path, FileOpenOptions.Overwrite, CancellationToken.None);
        try
        {
            var buffer = new byte[ChunkSize];
            long position = 0;
            int read;
            while ((read = await request.InputStream.ReadAsync(buffer)) > 0)
            {
                await _fileSystem.WriteAsync(handle, position, buffer.AsMemory(0, read), CancellationToken.None);
                position += read;
            }
        }
        catch
        {
            await _fileSystem.CloseAsync(handle, CancellationToken.None);
            throw;
        }

        // Closing commits the upload, so its failure must reach the client.
        await _fileSystem.CloseAsync(handle, CancellationToken.None);
        response.StatusCode = existing is null ? (int)HttpStatusCode.Created : (int)HttpStatusCode.NoContent;
    }

    private async Task DeleteAsync(HttpListenerResponse response, string path)
    {
        if (path == PathPolicy.RootDirectory)
        {
            response.StatusCode = (int)HttpStatusCode.Forbidden;
            return;
        }

        // A collection goes with everything in it (RFC 4918 9.6.1).
        await _fileSystem.DeleteTreeAsync(path, CancellationToken.None);
        response.StatusCode = (int)HttpStatusCode.NoContent;
    }

    private async Task MkColAsync(HttpListenerResponse response, string path)
    {
        if (await _fileSystem.GetEntryAsync(path, CancellationToken.None) is not null)
        {
            response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
            return;
        }

        if (!await ParentExistsAsync(path))
        {
            response.StatusCode = (int)HttpStatusCode.Conflict;
            return;
        }

        await _fileSystem.CreateDirectoryAsync(path, CancellationToken.None);
        response.StatusCode = (int)HttpStatusCode.Created;
    }

    /// <summary>Moves to the Destination header's path; Overwrite: F refuses an existing target.</summary>
    private async Task MoveAsync(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        var destinationHeader = request.Headers["Destination"];
        var destination = destinationHeader is null
            ? null
            : Uri.TryCreate(request.Url!, destinationHeader, out var destinationUri) ? ToPath(destinationUri.AbsolutePath) : null;
        if (destination is null || path == PathPolicy.RootDirectory || destination == PathPolicy.RootDirectory)
        {
            response.StatusCode = (int)HttpStatusCode.BadRequest;
            return;
        }

        if (destination == path)
        {
            response.StatusCode = (int)HttpStatusCode.Forbidden;
            return;
        }

        var overwrite = !string.Equals(request.Headers["Overwrite"]?.Trim(), "F", StringComparison.OrdinalIgnoreCase);
        var existing = await _fileSystem.GetEntryAsync(destination, CancellationToken.None);
        if (existing is not null && !overwrite)
        {
            response.StatusCode = (int)HttpStatusCode.PreconditionFailed;
            return;
        }

        if (!await ParentExistsAsync(destination))
        {
            response.StatusCode = (int)HttpStatusCode.Conflict;
            return;
        }

        await _fileSystem.MoveAsync(path, destination, overwrite, CancellationToken.None);
        response.StatusCode = existing is null ? (int)HttpStatusCode.Created : (int)HttpStatusCode.NoContent;
    }

    private async Task WriteIndexAsync(HttpListenerResponse response, FileSystemEntry directory)
    {
        var children = await _fileSystem.ListDirectoryAsync(directory.Path, CancellationToken.None);
        var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
            .Append(WebUtility.HtmlEncode(_fileSystem.VolumeLabel + directory.Path)).Append("</title></head><body><ul>");
        if (directory.Path != PathPolicy.RootDirectory)
            html.Append("<li><a href=\"../\">../</a></li>");
        foreach (var child in children)
        {
            html.Append("<li><a href=\"").Append(WebUtility.HtmlEncode(ToHref(child.Path, child.IsDirectory))).Append("\">")
                .Append(WebUtility.HtmlEncode(child.Name + (child.IsDirectory ? "/" : ""))).Append("</a></li>");
        }

        var bytes = Encoding.UTF8.GetBytes(html.Append("</ul></body></html>").ToString());
        response.StatusCode = (int)HttpStatusCode.OK;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    private async Task<bool> ParentExistsAsync(string path)
    {
        var parent = path[..path.LastIndexOf('/')];
        var entry = await _fileSystem.GetEntryAsync(parent.Length == 0 ? PathPolicy.RootDirectory : parent, CancellationToken.None);
        return entry is { IsDirectory: true };
    }

    /// <summary>
    /// Parses one byte range against a file of <paramref name="length"/> bytes; a last byte past
    /// the end is cut to it. False for a range that starts past the end or several ranges.
    /// </summary>
    internal static bool TryParseRange(string header, long length, out long start, out long end)
    {
        start = 0;
        end = length - 1;
        var value = header.Trim();
        if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || value.Contains(','))
            return false;

        var parts = value[6..].Split('-', 2);
        if (parts.Length != 2)
            return false;

        if (parts[0].Length == 0)
        {
            if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var suffix) || suffix == 0 || length == 0)
                return false;

            start = Math.Max(0, length - suffix);
            return true;
        }

        if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out start) || start >= length)
            return false;

        if (parts[1].Length > 0)
        {
            if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var last) || last < start)
                return false;

            end = Math.Min(last, length - 1);
        }

        return true;
    }

    /// <summary>The file-system path a request path names, or null outside this mount's prefix.</summary>
    private string? ToPath(string requestPath)
    {
        var withSlash = requestPath.EndsWith('/') ? requestPath : requestPath + "/";
        if (!withSlash.StartsWith(_basePath, StringComparison.Ordinal))
            return null;

        var relative = Uri.UnescapeDataString(withSlash[_basePath.Length..]).TrimEnd('/');
        return "/" + relative;
    }

    private string ToHref(string path, bool isDirectory)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString);
        var href = _basePath + string.Join('/', segments);
        return isDirectory && !href.EndsWith('/') ? href + "/" : href;
    }

    private static bool IsWrite(string method) => method is "PUT" or "DELETE" or "MKCOL" or "MOVE";

    private static string Quote(string etag) => etag.StartsWith('"') ? etag : $"\"{etag}\"";

    private static void TrySetStatus(HttpListenerResponse response, HttpStatusCode status)
    {
        try
        {
            response.StatusCode = (int)status;
        }
        catch (InvalidOperationException)
        {
            // The headers are already sent.
        }
    }
}
