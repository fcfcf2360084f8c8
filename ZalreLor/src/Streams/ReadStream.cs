/*
 * Read side of an open tape file. On first use it fetches the file from tape through the
 * provider's task queue into a temporary file: a plain file is read in one job; a multi-part
 * descriptor is read first, then each part it lists, found through the tree, is appended in
 * offset order. Reads and seeks are then served from the temporary file, which is deleted on
 * dispose.
 */
using System.Text.Json;

namespace ZalreLor.Streams;

public class ReadStream : Stream
{
    private readonly string _logicalPath;
    private readonly string _tapeBasename;
    private readonly string _tempDir;
    private readonly IFilesystemProvider _provider;
    private readonly long _partSizeBytes;
    private readonly SemaphoreSlim _fetchLock = new(1, 1);
    private FileStream? _data;
    private string? _tempFile;
    private long _position;

    public ReadStream(string logicalPath, string tapeBasename, string tempDir, IFilesystemProvider provider, long partSizeBytes)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (!Directory.Exists(tempDir))
            throw new DirectoryNotFoundException($"Temporary directory {tempDir} does not exist");
        _logicalPath = logicalPath;
        _tapeBasename = Path.GetFileName(tapeBasename);
        _tempDir = tempDir;
        _provider = provider;
        _partSizeBytes = partSizeBytes;
    }

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => ensureFetched().Length;

    public override long Position
    {
        get => _position;
        set => _position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    private FileStream ensureFetched()
    {
        if (_data is not null)
            return _data;
        return fetchAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    private async Task<FileStream> fetchAsync(CancellationToken cancellationToken)
    {
        await _fetchLock.WaitAsync(cancellationToken);
        try
        {
            if (_data is not null)
                return _data;
            if (!_provider.TryGetNode(_logicalPath, out var node))
                throw new FileNotFoundException($"{_logicalPath} is not in the filesystem");

            _tempFile = Path.Combine(_tempDir, "read-" + Guid.NewGuid().ToString("N"));
            var data = new FileStream(_tempFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 1 << 20,
                FileOptions.DeleteOnClose);
            try
            {
                if (!node.IsPartialFileDescriptor)
                {
                    await readFromTapeAsync(_tapeBasename, node.TapeId, data, cancellationToken);
                }
                else
                {
                    using var descriptor = new MemoryStream();
                    await readFromTapeAsync(_tapeBasename, node.TapeId, descriptor, cancellationToken);
                    var parts = JsonSerializer.Deserialize<List<PartInfo>>(descriptor.ToArray()) ?? [];
                    foreach (var part in parts.OrderBy(p => p.Offset))
                    {
                        if (!tryResolvePart(part.Path, out var partBasename))
                            throw new FileNotFoundException($"Part {part.Path} of {_logicalPath} is not in the filesystem");
                        data.Position = part.Offset;
                        using var partData = new MemoryStream();
                        await readFromTapeAsync(partBasename, part.TapeId, partData, cancellationToken);
                        if (partData.Length != part.Length)
                            throw new IOException($"Part {part.Path} of {_logicalPath} has {partData.Length} bytes, expected {part.Length}");
                        partData.Position = 0;
                        await partData.CopyToAsync(data, cancellationToken);
                    }
                }
                await data.FlushAsync(cancellationToken);
            }
            catch
            {
                await data.DisposeAsync();
                throw;
            }
            _data = data;
            return data;
        }
        finally
        {
            _fetchLock.Release();
        }
    }

    private bool tryResolvePart(string partPath, out string basename)
    {
        basename = string.Empty;
        foreach (var key in new[] { partPath, "/" + partPath.TrimStart('/'), partPath.TrimStart('/') })
        {
            if (_provider.TryGetNode(key, out var partNode) && _provider.TryGetTapePath(partNode.NodeId, out var tapePath))
            {
                basename = Path.GetFileName(tapePath);
                return true;
            }
        }
        return false;
    }

    private async Task readFromTapeAsync(string basename, uint tapeId, Stream target, CancellationToken cancellationToken)
    {
        long start = target.Position;
        // The worker rewinds the stream it is given, so each read gets its own buffer.
        var buffer = target is MemoryStream || target.Position == 0 ? target : new MemoryStream();
        var result = await _provider.ExecuteTaskAsync(new ReadWriteTask
        {
            Action = EActionType.Read,
            Path = basename,
            TapeId = tapeId,
            DataStream = buffer
        }, cancellationToken);
        if (!result.Success)
            throw new IOException($"Reading {basename} of {_logicalPath} from tape {tapeId} failed");
        if (!ReferenceEquals(buffer, target))
        {
            target.Position = start;
            buffer.Position = 0;
            await buffer.CopyToAsync(target, cancellationToken);
            await buffer.DisposeAsync();
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        var data = ensureFetched();
        lock (data)
        {
            data.Position = _position;
            int read = data.Read(buffer);
            _position += read;
            return read;
        }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => Length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };
        return _position;
    }

    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _data?.Dispose();
            _data = null;
            _fetchLock.Dispose();
        }
        base.Dispose(disposing);
    }
}
