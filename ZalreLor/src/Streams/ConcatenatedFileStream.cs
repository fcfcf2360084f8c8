/*
 * Read-only, forward-only stream over staged part files in order. When a part carries a SHA-256,
 * the bytes read from it are hashed and a mismatch at its end throws ContentHashMismatchException.
 */
using System.Security.Cryptography;

namespace ZalreLor.Streams;

public class ConcatenatedFileStream : Stream
{
    private readonly IReadOnlyList<(string Path, string Sha256)> _parts;
    private readonly long _length;
    private int _index = -1;
    private FileStream? _current;
    private IncrementalHash? _hash;
    private long _position;

    public ConcatenatedFileStream(IReadOnlyList<(string Path, string Sha256)> parts)
    {
        _parts = parts;
        _length = parts.Sum(p => new FileInfo(p.Path).Length);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _length;
    public override long Position { get => _position; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (buffer.Length == 0)
            return 0;
        while (true)
        {
            if (_current is null && !openNext())
                return 0;
            int read = _current!.Read(buffer);
            if (read > 0)
            {
                _hash?.AppendData(buffer[..read]);
                _position += read;
                return read;
            }
            finishCurrent();
        }
    }

    private bool openNext()
    {
        if (++_index >= _parts.Count)
            return false;
        _current = File.OpenRead(_parts[_index].Path);
        _hash = string.IsNullOrEmpty(_parts[_index].Sha256) ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        return true;
    }

    private void finishCurrent()
    {
        var part = _parts[_index];
        _current!.Dispose();
        _current = null;
        if (_hash is null)
            return;
        var actual = Convert.ToHexStringLower(_hash.GetHashAndReset());
        _hash.Dispose();
        _hash = null;
        if (!ContentHash.Matches(part.Sha256, actual))
            throw new ContentHashMismatchException($"staged part {part.Path}", part.Sha256, actual);
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _current?.Dispose();
            _hash?.Dispose();
        }
        base.Dispose(disposing);
    }
}
