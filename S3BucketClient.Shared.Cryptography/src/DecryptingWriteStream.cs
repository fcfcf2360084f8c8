using System.Security.Cryptography;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// Takes the bytes of an rclone crypt file as they are written and writes their plaintext to an inner
/// stream. <see cref="FinishAsync"/> opens the last, partial block and checks that the file was whole.
/// </summary>
public sealed class DecryptingWriteStream : Stream
{
    private readonly Stream _inner;
    private readonly RcloneContentCipher _cipher;
    private readonly bool _leaveInnerOpen;
    private readonly byte[] _header = new byte[RcloneContentFormat.HeaderLength];
    private readonly byte[] _nonce = new byte[RcloneContentFormat.NonceLength];
    private readonly byte[] _block = new byte[RcloneContentFormat.CipherBlockLength];
    private int _headerFill;
    private int _blockFill;
    private long _blockNumber;
    private bool _finished;
    private bool _disposed;

    public DecryptingWriteStream(Stream inner, RcloneContentCipher cipher, bool leaveInnerOpen)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(cipher);
        _inner = inner;
        _cipher = cipher;
        _leaveInnerOpen = leaveInnerOpen;
    }

    /// <summary>Plaintext bytes written to the inner stream so far.</summary>
    public long PlaintextLength { get; private set; }

    /// <summary>Encrypted bytes received so far.</summary>
    public long CiphertextLength { get; private set; }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_disposed;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => CiphertextLength;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished)
            throw new InvalidOperationException("The stream is finished.");

        CiphertextLength += buffer.Length;
        while (!buffer.IsEmpty)
        {
            if (_headerFill < _header.Length)
            {
                var take = Math.Min(_header.Length - _headerFill, buffer.Length);
                buffer[..take].CopyTo(_header.AsSpan(_headerFill));
                _headerFill += take;
                buffer = buffer[take..];
                if (_headerFill == _header.Length)
                    RcloneContentFormat.ReadHeader(_header, _nonce);
                continue;
            }

            var blockTake = Math.Min(_block.Length - _blockFill, buffer.Length);
            buffer[..blockTake].CopyTo(_block.AsSpan(_blockFill));
            _blockFill += blockTake;
            buffer = buffer[blockTake..];
            if (_blockFill == _block.Length)
                OpenBufferedBlock();
        }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Write(buffer.Span);
        return ValueTask.CompletedTask;
    }

    /// <summary>Opens the last block and flushes the inner stream.</summary>
    /// <exception cref="RcloneCryptException">The file was cut short or a block does not open.</exception>
    public async Task FinishAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished)
            return;

        if (_headerFill < _header.Length)
            throw new RcloneCryptException(RcloneCryptError.EncryptedFileTooShort, "file is too short to be encrypted");
        if (_blockFill > 0)
            OpenBufferedBlock();
        _finished = true;
        await _inner.FlushAsync(cancellationToken);
    }

    public override void Flush() => _inner.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            _disposed = true;
            CryptographicOperations.ZeroMemory(_block);
            if (disposing && !_leaveInnerOpen)
                _inner.Dispose();
        }

        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _disposed = true;
            CryptographicOperations.ZeroMemory(_block);
            if (!_leaveInnerOpen)
                await _inner.DisposeAsync();
        }

        GC.SuppressFinalize(this);
    }

    private void OpenBufferedBlock()
    {
        var plain = _cipher.OpenBlock(_nonce, _blockNumber, _block.AsSpan(0, _blockFill));
        try
        {
            _inner.Write(plain);
            PlaintextLength += plain.Length;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }

        _blockNumber++;
        _blockFill = 0;
    }
}
