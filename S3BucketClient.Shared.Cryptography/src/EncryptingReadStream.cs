using System.Security.Cryptography;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// Reads a plaintext source as an rclone crypt file. Length is the ciphertext length and Position may be
/// set anywhere, so uploads can rewind or start a part in the middle of a block; the source is then
/// repositioned to the start of the block that holds the new position.
/// </summary>
public sealed class EncryptingReadStream : Stream
{
    private readonly Stream _source;
    private readonly long _plainLength;
    private readonly RcloneContentCipher _cipher;
    private readonly byte[] _nonce;
    private readonly byte[] _header = new byte[RcloneContentFormat.HeaderLength];
    private readonly bool _leaveOpen;
    private readonly long _length;
    private long _position;
    private long _blockNumber = -1;
    private byte[]? _block;
    private long _sourceNext;
    private bool _disposed;

    public EncryptingReadStream(Stream source, long plainLength, RcloneContentCipher cipher, ReadOnlySpan<byte> nonce, bool leaveOpen)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(cipher);
        ArgumentOutOfRangeException.ThrowIfNegative(plainLength);
        _source = source;
        _plainLength = plainLength;
        _cipher = cipher;
        _nonce = nonce.ToArray();
        _leaveOpen = leaveOpen;
        _length = RcloneContentFormat.EncryptedSize(plainLength);
        RcloneContentFormat.WriteHeader(_nonce, _header);
        _sourceNext = source.CanSeek ? source.Position : 0;
    }

    public override bool CanRead => !_disposed;
    public override bool CanSeek => !_disposed;
    public override bool CanWrite => false;
    public override long Length => _length;

    public override long Position
    {
        get => _position;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _position = value;
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var written = 0;
        while (written < buffer.Length && _position < _length)
        {
            ReadOnlySpan<byte> available;
            if (_position < RcloneContentFormat.HeaderLength)
            {
                available = _header.AsSpan((int)_position);
            }
            else
            {
                var inBlocks = _position - RcloneContentFormat.HeaderLength;
                var block = LoadBlock(inBlocks / RcloneContentFormat.CipherBlockLength);
                available = block.AsSpan((int)(inBlocks % RcloneContentFormat.CipherBlockLength));
            }

            var take = Math.Min(available.Length, buffer.Length - written);
            available[..take].CopyTo(buffer[written..]);
            written += take;
            _position += take;
        }

        return written;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(Read(buffer.Span));
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => _length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };
        return _position;
    }

    public override void Flush()
    {
    }

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            _disposed = true;
            WipeBlock();
            if (disposing && !_leaveOpen)
                _source.Dispose();
        }

        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _disposed = true;
            WipeBlock();
            if (!_leaveOpen)
                await _source.DisposeAsync();
        }

        GC.SuppressFinalize(this);
    }

    private byte[] LoadBlock(long blockNumber)
    {
        if (_blockNumber == blockNumber && _block is not null)
            return _block;

        var plainOffset = blockNumber * RcloneContentFormat.PlainBlockLength;
        var plainLength = (int)Math.Min(RcloneContentFormat.PlainBlockLength, _plainLength - plainOffset);
        if (_sourceNext != plainOffset)
        {
            if (!_source.CanSeek)
                throw new NotSupportedException("The source cannot seek back to an earlier block.");
            _source.Position = plainOffset;
        }

        var plain = new byte[plainLength];
        try
        {
            var read = 0;
            while (read < plainLength)
            {
                var count = _source.Read(plain, read, plainLength - read);
                if (count == 0)
                    throw new IOException("The source ended before its stated length.");
                read += count;
            }

            _sourceNext = plainOffset + plainLength;
            WipeBlock();
            _block = _cipher.SealBlock(_nonce, blockNumber, plain);
            _blockNumber = blockNumber;
            return _block;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private void WipeBlock()
    {
        _block = null;
        _blockNumber = -1;
    }
}
