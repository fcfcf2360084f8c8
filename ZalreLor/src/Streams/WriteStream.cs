/*
 * Buffers bytes written by a caller into temporary spool files under a spool root, then hands them
 * to an IFilesystemProvider as write, rename or descriptor tasks. Writes go through WriteAsync.
 * Each time the current spool reaches the threshold it is sealed, a null slot is reserved in
 * _parts, and a background upload fills that slot with a PartInfo. FinalizeAsync decides the
 * outcome. With no sealed parts the spool is written straight to the real path; one uploaded part
 * is renamed there; several parts produce a JSON descriptor. A single SemaphoreSlim guards the
 * spool, the part list and the flags, and uploads take it too.
 */
using NLog;
using System.Text;
using System.Text.Json;
using LogLevel = NLog.LogLevel;

namespace ZalreLor.Streams;

/// <summary>
/// Not usable after FinalizeAsync succeeds or after DisposeAsync; both paths go through
/// throwIfFinalizedOrDisposed.
/// </summary>
public class WriteStream : IAsyncDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public const int DefaultPartSizeMB = 256;
    /// <summary>
    /// 1024 * 1024 * 256 = 268435456 bytes, which is also the default seal threshold.
    /// </summary>
    public const long DefaultPartSizeBytes = 1024L * 1024L * DefaultPartSizeMB;
    private const long WriteThresholdBytes = DefaultPartSizeBytes;
    public const string VirtualTapePrefix = "virtual_tape_directory";
    /// <summary>
    /// Upper bound for every chunk and FileStream buffer; the constructor lowers it when the
    /// threshold is smaller.
    /// </summary>
    private const int CopyBufferSize = 1024 * 128;

    /// <summary>
    /// Holds one entry per sealed part, in seal order; an entry stays null until that part's upload
    /// succeeds, so index equals part number.
    /// </summary>
    readonly List<PartInfo> _parts = [];
    /// <summary>
    /// Keeps every upload task ever started, including completed and faulted ones, so faults can be
    /// rethrown and dispose can wait on all of them.
    /// </summary>
    readonly List<Task> _pendingUploads = [];
    /// <summary>
    /// Binary lock guarding _spoolFile, _parts, _sealedBytesTotal and the flags; upload tasks take
    /// it as well, so it must never be held while waiting on them.
    /// </summary>
    readonly SemaphoreSlim _lock = new(1, 1);

    private string _realPath;
    private readonly string _temporaryPath;
    private readonly IFilesystemProvider _fsProvider;
    private readonly long _writeThresholdBytes;
    private readonly int _copyBufferSize;

    private FileStream _spoolFile;
    private string _spoolFilePath;
    /// <summary>
    /// Running total of bytes sealed so far; it supplies each part's Offset and the descriptor's
    /// TotalFileSize.
    /// </summary>
    private long _sealedBytesTotal;
    /// <summary>
    /// Tape reported by whichever upload finishes first, or by the direct write; used as the TapeId
    /// for the rename and descriptor tasks.
    /// </summary>
    private uint _firstTapeId;
    private bool _firstPartRecorded;
    /// <summary>
    /// Set when FinalizeAsync starts so that later retargeting is refused, even before _finalized
    /// is set.
    /// </summary>
    private bool _finalizing;
    private bool _finalized;
    private bool _disposed;

    public string RealPath => _realPath;

    public ulong NodeId { get; init; }

    /// <summary>
    /// Returns a copy taken under the lock, leaving out slots whose upload has not completed yet.
    /// </summary>
    public IReadOnlyList<PartInfo> UploadedParts
    {
        get
        {
            _lock.Wait();
            try
            {
                return _parts.Where(p => p is not null).ToList();
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    /// <summary>
    /// Opens the first spool file at once, so the temporary directory must be creatable and
    /// writable when the object is built.
    /// </summary>
    public WriteStream(
        string realPath,
        string temporaryPath,
        IFilesystemProvider fsProvider,
        long writeThresholdBytes = WriteThresholdBytes)
    {
        Log.Debug("WriteStream: realPath = '{RealPath}', temporaryPath = '{TempPath}'", realPath, temporaryPath);

        if (string.IsNullOrWhiteSpace(realPath)) throw new ArgumentException("realPath must not be empty.", nameof(realPath));
        if (string.IsNullOrWhiteSpace(temporaryPath)) throw new ArgumentException("temporaryPath must not be empty.", nameof(temporaryPath));

        _realPath = realPath;
        _temporaryPath = temporaryPath;
        _fsProvider = fsProvider ?? throw new ArgumentNullException(nameof(fsProvider));
        _writeThresholdBytes = writeThresholdBytes;
        // For example, a 64 KiB threshold gives a 65536-byte buffer, while the default 256 MiB
        // threshold keeps 128 KiB; this guarantees a chunk is never larger than a part.
        _copyBufferSize = CopyBufferSize > writeThresholdBytes
            ? (int)writeThresholdBytes
            : CopyBufferSize;

        // Ensure spool root exists.
        Directory.CreateDirectory(_temporaryPath);

        // Open the first (only, until threshold is hit) temp spool file.
        (_spoolFile, _spoolFilePath) = openNewSpoolFile();
    }

    /// <summary>
    /// Reads the source in buffer-sized pieces and passes a fresh array copy of each piece to the
    /// byte[] overload, which does the chunking and sealing.
    /// </summary>
    public async Task WriteAsync(Stream stream, CancellationToken ct = default)
    {
        throwIfFinalizedOrDisposed();
        ArgumentNullException.ThrowIfNull(stream);
        Log.Trace("WriteAsync: stream.Length = {Length}", stream.CanSeek ? stream.Length : -1);
        var pipe = new Byte[_copyBufferSize];
        int bytesRead;
        while ((bytesRead = await stream.ReadAsync(pipe, ct).ConfigureAwait(false)) > 0)
        {
            await WriteAsync(pipe.AsMemory(0, bytesRead).ToArray(), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Append <paramref name="data"/> to the current spool file.
    /// When the spool file reaches <see cref="_writeThresholdBytes"/>, it is
    /// sealed and an initiate background upload task is fired.
    /// </summary>
    public async Task WriteAsync(byte[] data, CancellationToken ct = default)
    {
        Log.Trace("WriteAsync: data.Length = {Length}", data.Length);
        throwIfFinalizedOrDisposed();
        int offset = 0;
        while (offset < data.Length)
        {
            // Splits large arrays so that sealing is checked after every chunk; 300 KiB with a 128
            // KiB buffer is written as 128, 128 and 44 KiB.
            int chunkLen = Math.Min(_copyBufferSize, data.Length - offset);

            ReadOnlyMemory<byte> chunk = data.AsMemory(offset, chunkLen);
            offset += chunkLen;

            // The lock is taken per chunk rather than per call, so upload tasks can fill their
            // slots between chunks.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _spoolFile.WriteAsync(chunk, ct).ConfigureAwait(false);

                // A part may exceed the threshold by up to one chunk. With a 200 KiB threshold and
                // 128 KiB chunks, the spool reaches 256 KiB on the second chunk and is sealed at
                // that size.
                if (_spoolFile.Length >= _writeThresholdBytes)
                    await sealSpoolAndStartUploadAsync(ct).ConfigureAwait(false);

                // Fail fast: surface upload errors as early as possible.
                rethrowFaultedUploads();
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    /// <summary>
    /// Waits for uploads without sealing the current spool.
    /// </summary>
    public async Task FlushUploadsAsync(CancellationToken ct = default)
    {
        throwIfFinalizedOrDisposed();

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        List<Task> pending;
        try
        {
            // Incomplete tasks are copied under the lock, and the wait happens after release,
            // because the uploads need the lock to fill their slots.
            pending = _pendingUploads.Where(t => !t.IsCompleted).ToList();
        }
        finally
        {
            _lock.Release();
        }

        if (pending.Count > 0)
            await Task.WhenAll(pending).ConfigureAwait(false);

        rethrowFaultedUploads();
    }

    /// <summary>
    /// Returns the tape id, the final path (the provider's path if it reports one, otherwise the
    /// real path) and whether a descriptor was written. It throws InvalidOperationException when no
    /// part was uploaded, and IOException when the provider rejects the final task.
    /// </summary>
    public async Task<(uint TapeId, string Path, bool IsPartialFileDescriptor)> FinalizeAsync(
        CancellationToken ct = default)
    {
        Log.Debug("FinalizeAsync: finalizing stream");
        throwIfFinalizedOrDisposed();

        // Single-part path: seal the spool, but do NOT enqueue it as a part —
        // it is written straight to realPath below.
        string? directSpoolPath = null;
        long directLength = 0;

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        string realPathSnapshot;
        try
        {
            // Set before the real path is snapshotted, so no retarget can slip in between the
            // snapshot and the final write.
            _finalizing = true;
            realPathSnapshot = _realPath;

            // Nothing was ever sealed, so the whole content sits in one spool. It is closed here
            // under the lock and sent to the provider after the lock is released.
            if (_parts.Count == 0)
            {
                await _spoolFile.FlushAsync(ct).ConfigureAwait(false);
                directLength = _spoolFile.Length;
                await _spoolFile.DisposeAsync().ConfigureAwait(false);
                directSpoolPath = _spoolFilePath;
                _sealedBytesTotal += directLength;
            }
            else if (_spoolFile.Length > 0)
            {
                await sealSpoolAndStartUploadAsync(ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _lock.Release();
        }

        // An empty stream also takes this path and sends a zero-length write.
        if (directSpoolPath is not null)
            return await writeSinglePartDirectAsync(directSpoolPath, directLength, realPathSnapshot, ct).ConfigureAwait(false);

        // -------------------------------------------------------------
        // Wait for in-flight uploads (Tasks 1..N).
        // -------------------------------------------------------------
        await Task.WhenAll(_pendingUploads).ConfigureAwait(false);


        // Reached after all uploads have completed; a faulted upload has already thrown from the
        // wait above.
        if (_parts.Count == 0 || _parts.TrueForAll(p => p is null))
            throw new InvalidOperationException(
                "No data was written – cannot finalise an empty stream.");
        
        Log.Debug("FinalizeAsync: finalizing {Count} parts", _parts.Count);

        ReadWriteTaskResult finalResult;

        // Exactly one part and an empty remainder at finalize, so the uploaded virtual file is
        // renamed instead of being described.
        if (_parts.Count == 1)
        {
            // Single uploaded part: rename it to the real path.
            Log.Debug("FinalizeAsync: single part");
            var part = _parts[0];
            var renameTask = new ReadWriteTask
            {
                Action    = EActionType.Rename,
                Path      = part.Path,
                NewPath   = realPathSnapshot,
                TapeId    = _firstTapeId
            };
            finalResult = await _fsProvider.ExecuteTaskAsync(renameTask, ct).ConfigureAwait(false);
            if (!finalResult.Success)
                throw new IOException(
                    $"FinalizeAsync: rename failed for '{part.Path}' → '{realPathSnapshot}'");
        }
        else
        {
            // Multi-part descriptor
            Log.Debug("FinalizeAsync: multi-part");
            // The descriptor is the JSON array of PartInfo in seal order, with offsets ascending
            // from 0.
            string partsJson = JsonSerializer.Serialize(_parts);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(partsJson);

            // Write JSON to a temp file (within the spool root) so the provider
            // receives a Stream with a known length.
            string descTempPath = Path.Combine(_temporaryPath, $"desc_{Guid.NewGuid():N}.json");
            await File.WriteAllBytesAsync(descTempPath, jsonBytes, ct).ConfigureAwait(false);

            try
            {
                await using var descFs = new FileStream(
                    descTempPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.None,
                    bufferSize: _copyBufferSize,
                    useAsync: true);

                // TotalFileSize is the sum of all part lengths, not the descriptor length; for two
                // parts of 268435456 and 1000 bytes it is 268436456.
                var writeTask = new ReadWriteTask
                {
                    Action                  = EActionType.Write,
                    Path                    = realPathSnapshot,
                    TapeId                  = _firstTapeId,
                    DataStream              = descFs,
                    ExpectedLength          = (ulong)jsonBytes.Length,
                    IsPartialFileDescriptor = true,
                    TotalFileSize           = (ulong)_sealedBytesTotal,
                };

                finalResult = await _fsProvider.ExecuteTaskAsync(writeTask, ct).ConfigureAwait(false);
                if (!finalResult.Success)
                    throw new IOException(
                        $"FinalizeAsync: descriptor write failed for '{realPathSnapshot}'");

                Log.Info("FinalizeAsync: descriptor written to '{RealPath}' ({PartCount} parts)",
                    realPathSnapshot, _parts.Count);
                Log.Trace("FinalizeAsync: descriptor JSON: {Json}", partsJson);
            }
            finally
            {
                // The temporary descriptor is removed whether or not the provider accepted it.
                tryDeleteFile(descTempPath);
            }
        }

        // Set only on success; if the provider fails, _finalized stays false but _finalizing stays
        // true, so retargeting remains refused.
        _finalized = true;

        bool isDescriptor = _parts.Count > 1;
        // For a descriptor the provider's tape id is preferred, and a zero value falls back to the
        // first recorded tape; a rename always reports _firstTapeId.
        uint returnTapeId = isDescriptor && finalResult.TapeId != 0
            ? finalResult.TapeId
            : _firstTapeId;
        string? finalPath = string.IsNullOrEmpty(finalResult.Path) ? realPathSnapshot : finalResult.Path;

        return (returnTapeId, finalPath, isDescriptor);
    }

    /// <summary>
    /// Single-part fast path: stream the single spool file to the provider
    /// with a single write task. The returned TapeId is that of the tape the
    /// data was actually written to.
    /// </summary>
    private async Task<(uint TapeId, string Path, bool IsPartialFileDescriptor)> writeSinglePartDirectAsync(
        string spoolPath,
        long length,
        string realPathSnapshot,
        CancellationToken ct)
    {
        // Unlike the other tasks, no TapeId is set here; the provider's reported tape is recorded
        // afterwards as the first tape.
        Log.Debug("FinalizeAsync: single part — writing {Length} bytes directly to '{RealPath}'", length, realPathSnapshot);

        try
        {
            await using var spoolFs = new FileStream(
                spoolPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.None,
                bufferSize: _copyBufferSize,
                useAsync: true);

            var writeTask = new ReadWriteTask
            {
                Action = EActionType.Write,
                Path = realPathSnapshot,
                DataStream = spoolFs,
                ExpectedLength = (ulong)length,
                IsPartialFileDescriptor = false,
                TotalFileSize = (ulong)length,
            };

            var writeResult = await _fsProvider.ExecuteTaskAsync(writeTask, ct).ConfigureAwait(false);
            if (!writeResult.Success)
                throw new IOException($"FinalizeAsync: write failed for '{realPathSnapshot}'");

            _firstTapeId = writeResult.TapeId;
            _firstPartRecorded = true;
            _finalized = true;

            string? finalViaDirect = string.IsNullOrEmpty(writeResult.Path)
                ? realPathSnapshot
                : writeResult.Path;

            return (writeResult.TapeId, finalViaDirect, false);
        }
        finally
        {
            // The spool is deleted even when the write failed, so its data does not survive a
            // failed finalize.
            tryDeleteFile(spoolPath);
        }
    }

    /// <summary>
    /// Blocking wrapper around FinalizeAsync with no cancellation.
    /// </summary>
    public (uint TapeId, string Path, bool IsPartialFileDescriptor) FinalizeWrite()
    {
        return FinalizeAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// True when at least one byte has been written through this stream (any
    /// sealed part OR a non-empty current spool file). Safe to call while
    /// writes are still in flight — uses the lock internally.
    /// </summary>
    public bool HasContent
    {
        get
        {
            _lock.Wait();
            try
            {
                // A reserved but still-empty slot counts as content, so this is true as soon as
                // any part is sealed, even while its upload is running.
                return _parts.Count > 0 || _spoolFile.Length > 0;
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    /// <summary>
    /// Repoint this stream at <paramref name="newRealPath"/>. Works until the
    /// stream starts finalizing or is disposed; after that the target is
    /// immutable and this returns false.
    ///
    /// Use when a stream was opened with a provisional name (e.g. the source
    /// path during FUSE rename) and the exact target is learned later.
    /// </summary>
    public async Task<bool> TryUpdateRealPathAsync(string newRealPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(newRealPath))
            throw new ArgumentException("newRealPath must not be empty.", nameof(newRealPath));

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Refused once finalizing has begun, so the path a finalize has already snapshotted
            // cannot change under it.
            if (_finalizing || _finalized || _disposed)
                return false;

            Log.Info("WriteStream: retargeting '{Old}' -> '{New}'", _realPath, newRealPath);
            _realPath = newRealPath;
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    public bool TryUpdateRealPath(string newRealPath)
        => TryUpdateRealPathAsync(newRealPath).GetAwaiter().GetResult();

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Seal the current spool file, record a pending <see cref="PartInfo"/>,
    /// and fire a background upload task. Must be called while holding <see cref="_lock"/>.
    /// </summary>
    private async Task sealSpoolAndStartUploadAsync(CancellationToken ct)
    {
        await _spoolFile.FlushAsync(ct).ConfigureAwait(false);

        long spoolLength = _spoolFile.Length;
        await _spoolFile.DisposeAsync().ConfigureAwait(false);

        string sealedPath = _spoolFilePath;
        // The slot index is taken before the null placeholder is added, so the upload writes into
        // exactly the slot reserved for it.
        int partIndex = _parts.Count; // index in _parts where result will go
        // Parts get unique names under the virtual tape prefix; only the descriptor or rename ties
        // them to the real path.
        string virtualPath = $"{VirtualTapePrefix}/{Guid.NewGuid():N}";

        // Snapshot the current sealed-bytes total as this part's offset in the
        // logical filesystem. Monotonic because part lengths never change once
        // sealed and offsets are derived from insertion order.
        long partOffset = _sealedBytesTotal;
        // Example: with 256 MiB parts, part 0 gets offset 0 and part 1 gets offset 268435456.
        _sealedBytesTotal += spoolLength;

        // Reserve a slot; the background task will fill it in.
        _parts.Add(null!);

        // Apply back-pressure before opening the next spool
        var active = _pendingUploads.Where(t => !t.IsCompleted).ToList();
        // Caps concurrent uploads at four. The caller's lock is released while one upload
        // finishes, because running uploads must take the lock to fill their slots.
        if (active.Count >= 4)
        {
            // Release the lock while waiting — upload tasks need it.
            _lock.Release();
            try
            {
                await Task.WhenAny(active).ConfigureAwait(false);
                rethrowFaultedUploads();
            }
            finally
            {
                // Reacquired in finally so that the caller's own Release stays balanced, even when
                // a faulted upload was rethrown.
                await _lock.WaitAsync().ConfigureAwait(false);
            }
        }

        // Started without await, so it runs on its own. The task is recorded before the next spool
        // opens, so flush, finalize and dispose all see it.
        var uploadTask = uploadPartAsync(sealedPath, virtualPath, partIndex, partOffset, ct);
        _pendingUploads.Add(uploadTask);

        // Fail fast: check if an existing task already died before we return to the caller.
        rethrowFaultedUploads();

        // Open the next spool immediately so WriteAsync can return quickly.
        (_spoolFile, _spoolFilePath) = openNewSpoolFile();
    }

    /// <summary>
    /// Sends one sealed spool file to the provider under its virtual path and stores the resulting
    /// PartInfo in the reserved slot. A provider rejection throws, which faults the task and leaves
    /// the slot null.
    /// </summary>
    private async Task uploadPartAsync(
        string spoolPath,
        string virtualPath,
        int partIndex,
        long partOffset,
        CancellationToken ct)
    {
        Log.Debug("uploadPartAsync: spoolPath = '{SpoolPath}', virtualPath = '{VirtualPath}'", spoolPath, virtualPath);

        // The length is read from disk after sealing, and it matches the spoolLength counted into
        // _sealedBytesTotal.
        var spoolLength = new FileInfo(spoolPath).Length;

        try
        {
            await using var spoolFs = new FileStream(
                spoolPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.None,
                bufferSize: _copyBufferSize,
                useAsync: true);

            var writeTask = new ReadWriteTask
            {
                Action = EActionType.Write,
                Path = virtualPath,
                DataStream = spoolFs,
                ExpectedLength = (ulong)spoolLength,
            };

            var result = await _fsProvider.ExecuteTaskAsync(writeTask, ct).ConfigureAwait(false);
            if (!result.Success)
                throw new IOException($"UploadPartAsync: provider rejected part #{partIndex} ('{virtualPath}')");

            var partInfo = new PartInfo
            {
                Path = virtualPath,
                Offset = partOffset,
                Length = spoolLength,
                TapeId = result.TapeId,
            };

            // Fill the reserved slot while holding the lock
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _parts[partIndex] = partInfo;

                // The first upload to complete sets the tape id; when uploads overlap, this need
                // not be part 0.
                if (!_firstPartRecorded)
                {
                    _firstTapeId = result.TapeId;
                    _firstPartRecorded = true;
                }
            }
            finally
            {
                _lock.Release();
            }
        }
        finally
        {
            // The sealed spool is deleted on success and on failure alike.
            tryDeleteFile(spoolPath);
        }
    }

    /// <summary>
    /// Throws the exception of the first faulted task in start order, which aborts the current
    /// write, flush or seal.
    /// </summary>
    private void rethrowFaultedUploads()
    {
        Log.Trace("rethrowFaultedUploads: {Count} pending uploads", _pendingUploads.Count);
        foreach (var t in _pendingUploads)
            if (t.IsFaulted)
                t.GetAwaiter().GetResult();
    }

    private (FileStream stream, string path) openNewSpoolFile()
    {
        Log.Trace("openNewSpoolFile: temporaryPath = '{TempPath}'", _temporaryPath);
        // CreateNew with a GUID name fails rather than overwrite an existing file, and
        // FileShare.None keeps other handles out while it is written.
        string path = Path.Combine(_temporaryPath, $"spool_{Guid.NewGuid():N}.tmp");
        var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: _copyBufferSize,
            useAsync: true);
        return (stream, path);
    }

    /// <summary>
    /// Every deletion error is swallowed, so a leftover temporary file never masks the outcome of
    /// the operation that caused it.
    /// </summary>
    private static void tryDeleteFile(string path)
    {
        Log.Trace("tryDeleteFile: path = '{Path}'", path);
        try { File.Delete(path); }
        catch
        {
        }
    }

    private void throwIfFinalizedOrDisposed()
    {
        Log.Trace("throwIfFinalizedOrDisposed: finalized = {Finalized}, disposed = {Disposed}", _finalized, _disposed);
        // The disposed check comes first, so a stream that is both finalized and disposed reports
        // ObjectDisposedException.
        ObjectDisposedException.ThrowIf(_disposed, nameof(WriteStream));
        if (_finalized)
            throw new InvalidOperationException(
                "WriteStream has already been finalized.");
    }

    // -------------------------------------------------------------------------
    // IAsyncDisposable
    // -------------------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Idempotent; only the first call waits, closes the spool and disposes the lock.
        Log.Trace("DisposeAsync: finalized = {Finalized}, disposed = {Disposed}", _finalized, _disposed);
        if (_disposed) return;
        _disposed = true;

        // Best-effort: wait for any in-flight uploads to clean up their temp spool files
        if (_pendingUploads.Count > 0)
        {
            try
            {
                // Waiting lets each upload's finally delete its own spool file; upload exceptions
                // are dropped here.
                await Task.WhenAll(_pendingUploads).ConfigureAwait(false);
            }
            catch
            {
                // ignored — cleanup is best-effort on the disposal path
            }
        }

        // The current spool may already be closed by a finalize; disposing a FileStream twice is
        // harmless, and its file is deleted either way.
        await _spoolFile.DisposeAsync().ConfigureAwait(false);
        tryDeleteFile(_spoolFilePath);
        _lock.Dispose();
    }
}
