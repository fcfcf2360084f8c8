/*
 * Bridges native FUSE callbacks to an IBucketFileSystem. RegisterCallbacks writes delegate
 * function pointers into a native operations table. Each callback turns the native path pointer
 * into a string and blocks on the matching async bucket call through Run. It then writes the
 * result back as a stat or statvfs struct, directory entries, a byte count, or a negative errno.
 * Open and Create store the bucket's file handle in the native file info, and Read, Write, Flush,
 * FTruncate and Release read it back from there. Call wraps most callbacks and turns exceptions
 * into errno values.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using S3BucketClient.Adapters.MacFuse.Native;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Adapters.MacFuse;

internal sealed partial class MacFuseFileSystem
{
    /// <summary>
    /// Serves as st_blksize in every stat and as both block and fragment size in StatFs.
    /// </summary>
    private const int BlockSize = 4096;
    /// <summary>
    /// int.MaxValue stored as uint: with 4096-byte blocks StatFs reports 2^31−1 × 4096 bytes, about
    /// 8 TiB, as both total and free space, whatever the bucket holds.
    /// </summary>
    private const uint ReportedBlocks = int.MaxValue;
    private readonly IBucketFileSystem _fileSystem;
    private readonly ILogger _logger;

    [DllImport("libc", EntryPoint = "getuid")]
    private static extern uint getuid();

    [DllImport("libc", EntryPoint = "getgid")]
    private static extern uint getgid();

    private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Read once per instance from libc, so every stat and directory entry reports the running
    /// process's user and group as owner.
    /// </summary>
    private readonly uint _uid = getuid();
    private readonly uint _gid = getgid();
    /// <summary>
    /// Holds every delegate whose function pointer was handed to native code, so the garbage
    /// collector cannot reclaim a delegate while FUSE may still call it.
    /// </summary>
    private readonly List<Delegate> _callbacks = [];

    public MacFuseFileSystem(IBucketFileSystem fileSystem, ILogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task Initialized => _initialized.Task;

    /// <summary>
    /// Slots not set here keep whatever the operations table already held. The lambdas returning 0
    /// report success without touching the bucket.
    /// </summary>
    private void RegisterCallbacks(nint operations)
    {
        Set(operations, 29, new InitCallback(Init));
        Set(operations, 0, new PathStatCallback(GetAttr));
        Set(operations, 34, new PathStatFileInfoCallback(FGetAttr));
        Set(operations, 31, new PathIntCallback((_, _) => 0));
        Set(operations, 25, new PathFileInfoCallback(OpenDir));
        Set(operations, 26, new ReadDirCallback(ReadDir));
        Set(operations, 27, new PathFileInfoCallback((_, _) => 0));
        Set(operations, 14, new PathFileInfoCallback(Open));
        Set(operations, 32, new PathModeFileInfoCallback(Create));
        Set(operations, 15, new ReadWriteCallback(Read));
        Set(operations, 16, new ReadWriteCallback(Write));
        Set(operations, 12, new PathSizeCallback(Truncate));
        Set(operations, 33, new PathSizeFileInfoCallback(FTruncate));
        Set(operations, 18, new PathFileInfoCallback(Flush));
        // The int argument is dropped and the call is routed to Flush, so both slots do the same
        // bucket flush.
        Set(operations, 20, new PathIntFileInfoCallback((path, _, fileInfo) => Flush(path, fileInfo)));
        Set(operations, 19, new PathFileInfoCallback(Release));
        Set(operations, 4, new PathModeCallback(MkDir));
        Set(operations, 5, new PathCallback(Unlink));
        Set(operations, 6, new PathCallback(RmDir));
        Set(operations, 8, new PathPathCallback(Rename));
        Set(operations, 17, new PathStatCallback(StatFs));
        Set(operations, 10, new PathModeCallback((_, _) => 0));
        Set(operations, 11, new PathOwnerCallback((_, _, _) => 0));
        Set(operations, 36, new PathPointerCallback((_, _) => 0));
    }

    /// <summary>
    /// Each slot is one pointer wide, so the byte offset is slot × pointer size: slot 29 on a
    /// 64-bit process lands at byte 232.
    /// </summary>
    private void Set(nint operations, int slot, Delegate callback)
    {
        _callbacks.Add(callback);
        Marshal.WriteIntPtr(operations, slot * nint.Size, Marshal.GetFunctionPointerForDelegate(callback));
    }

    /// <summary>
    /// TrySetResult lets a repeated init call pass harmlessly. Because the source runs
    /// continuations asynchronously, awaiters of Initialized do not run on the native FUSE thread
    /// inside this callback.
    /// </summary>
    private nint Init(nint connection)
    {
        _initialized.TrySetResult();
        return nint.Zero;
    }

    /// <summary>
    /// A missing entry is reported as -2 without an exception. Failures thrown by the bucket call
    /// are mapped by Call.
    /// </summary>
    private int GetAttr(nint path, nint stat) => Call(() =>
    {
        var entry = Run(_fileSystem.GetEntryAsync(ToPath(path), CancellationToken.None));
        if (entry is null)
        {
            return -2; // ENOENT
        }

        FillStat(stat, entry);
        return 0;
    });

    private int FGetAttr(nint path, nint stat, nint fileInfo) => Call(() =>
    {
        // A zero handle means no open bucket file, so the attributes are looked up by path
        // instead.
        var handle = Info(fileInfo).FileHandle;
        var entry = handle is not 0
            ? _fileSystem.GetOpenFileEntry(new FileHandle(handle))
            : Run(_fileSystem.GetEntryAsync(ToPath(path), CancellationToken.None));
        if (entry is null)
        {
            return -2; // ENOENT
        }

        FillStat(stat, entry);
        return 0;
    });

    /// <summary>
    /// Only checks that the path exists and is a directory. No handle is stored, and the release
    /// slot paired with it is a no-op.
    /// </summary>
    private int OpenDir(nint path, nint fileInfo) => Call(() =>
    {
        var entry = Run(_fileSystem.GetEntryAsync(ToPath(path), CancellationToken.None));
        return entry is null
            ? -2 // ENOENT
            : entry.IsDirectory ? 0 : -20; // ENOTDIR
    });

    /// <summary>
    /// The offset argument is ignored, so the whole listing is emitted in one pass.
    /// </summary>
    private int ReadDir(
        nint path,
        nint buffer,
        nint filler,
        long offset,
        nint fileInfo) => Call(() =>
    {
        // The dot entries get only the 0x416D mode, which is the same directory mode FillStat
        // gives a read-only directory.
        FillDirectory(
            buffer,
            filler,
            ".",
            new DarwinStat { Mode = 0x416D },
            0);
        FillDirectory(
            buffer,
            filler,
            "..",
            new DarwinStat { Mode = 0x416D },
            0);

        // Ordinal sorting gives the same entry order on every listing, whatever order the bucket
        // returns.
        foreach (var child in Run(_fileSystem.ListDirectoryAsync(ToPath(path), CancellationToken.None))
                     .OrderBy(entry => entry.Name, StringComparer.Ordinal))
        {
            // A writable file gets 0x8000 | 0x80 | 0x124 = 0x81A4, and a read-only directory gets
            // 0x4000 | 0x16D = 0x416D. This matches FillStat, so a listing and a later stat of the
            // same entry report the same mode.
            var mode = child.IsDirectory ? 0x4000U : 0x8000U;
            if (!_fileSystem.IsReadOnly)
            {
                mode |= 0x80;
            }

            var modifiedAt = DarwinTimespec.From(child.LastModified);
            FillDirectory(
                buffer,
                filler,
                child.Name,
                new DarwinStat
                {
                    Mode = (ushort)(mode | (child.IsDirectory ? 0x16DU : 0x124U)),
                    LinkCount = (ushort)(child.IsDirectory ? 2 : 1),
                    Uid = _uid,
                    Gid = _gid,
                    AccessTime = modifiedAt,
                    ModificationTime = modifiedAt,
                    ChangeTime = modifiedAt,
                    BirthTime = modifiedAt,
                    Size = child.IsDirectory ? 0 : child.Size,
                    Blocks = child.IsDirectory ? 0 : (child.Size + 511) / 512,
                    BlockSize = BlockSize
                },
                0);
        }

        return 0;
    });

    /// <summary>
    /// Either access-mode bit set opens the bucket file read-write. With both bits clear it opens
    /// read-only.
    /// </summary>
    private int Open(nint path, nint fileInfo) => Call(() =>
    {
        ref var value = ref Info(fileInfo);
        // O_WRONLY | O_RDWR
        var readWrite = (value.Flags & 0x3) is not 0;
        // O_TRUNC
        var mode = (value.Flags & 0x400) is not 0
            ? FileOpenMode.Truncate
            : FileOpenMode.Open;
        // The handle returned by the bucket is stored in the native file info. Later Read, Write,
        // Flush, FTruncate and Release calls take it from there.
        value.FileHandle = Run(_fileSystem.OpenFileAsync(
            ToPath(path),
            new FileOpenOptions(mode, readWrite), CancellationToken.None)).Value;
        return 0;
    });

    /// <summary>
    /// The mode argument is ignored. O_EXCL is tested first, so flags carrying both O_EXCL and
    /// O_TRUNC give CreateNew. Every file opened here is writable.
    /// </summary>
    private int Create(nint path, ushort mode, nint fileInfo) => Call(() =>
    {
        ref var value = ref Info(fileInfo);
        // O_EXCL, then O_TRUNC
        var openMode = (value.Flags & 0x800) is not 0
            ? FileOpenMode.CreateNew
            : (value.Flags & 0x400) is not 0
                ? FileOpenMode.CreateOrTruncate
                : FileOpenMode.OpenOrCreate;
        value.FileHandle = Run(_fileSystem.OpenFileAsync(
            ToPath(path),
            new FileOpenOptions(openMode, Write: true), CancellationToken.None)).Value;
        return 0;
    });

    /// <summary>
    /// The pooled array may be longer than size, so the read is limited to the first count bytes.
    /// The number of bytes read is returned to FUSE as the result.
    /// </summary>
    private int Read(nint path, nint buffer, nuint size, long offset, nint fileInfo) => Call(() =>
    {
        var handle = new FileHandle(Info(fileInfo).FileHandle);
        var count = (int)size;
        var bytes = ArrayPool<byte>.Shared.Rent(count);
        try
        {
            var read = Run(_fileSystem.ReadAsync(handle, offset, bytes.AsMemory(..count), CancellationToken.None));
            // Only the bytes actually read are copied, so a short read at end of file leaves the
            // rest of the native buffer untouched.
            Marshal.Copy(bytes, 0, buffer, read);
            return read;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bytes);
        }
    });

    private int Write(nint path, nint buffer, nuint size, long offset, nint fileInfo) => Call(() =>
    {
        // In append mode the offset FUSE supplies is ignored, and the write starts at the open
        // entry's current size.
        ref var value = ref Info(fileInfo);
        var handle = new FileHandle(value.FileHandle);
        // O_APPEND
        var writeOffset = (value.Flags & 0x8) is not 0
            ? _fileSystem.GetOpenFileEntry(handle).Size
            : offset;
        var count = (int)size;
        var bytes = ArrayPool<byte>.Shared.Rent(count);
        try
        {
            Marshal.Copy(buffer, bytes, 0, count);
            // The bucket call's result is passed straight back to FUSE as this callback's return
            // value.
            return Run(_fileSystem.WriteAsync(
                handle,
                writeOffset,
                bytes.AsMemory(..count), CancellationToken.None));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bytes);
        }
    });

    /// <summary>
    /// Path-based truncation opens its own handle for the call. Any error from opening or setting
    /// the length still propagates to Call.
    /// </summary>
    private int Truncate(nint path, long size) => Call(() =>
    {
        var handle = Run(_fileSystem.OpenFileAsync(ToPath(path), FileOpenOptions.WriteExisting, CancellationToken.None));
        try
        {
            Run(_fileSystem.SetLengthAsync(handle, size, CancellationToken.None));
        }
        finally
        {
            // The close in finally releases the handle even when SetLengthAsync throws.
            Run(_fileSystem.CloseAsync(handle, CancellationToken.None));
        }

        return 0;
    });

    private int FTruncate(nint path, long size, nint fileInfo) => Call(() =>
    {
        Run(_fileSystem.SetLengthAsync(new FileHandle(Info(fileInfo).FileHandle), size, CancellationToken.None));
        return 0;
    });

    private int Flush(nint path, nint fileInfo) => Call(() =>
    {
        Run(_fileSystem.FlushAsync(new FileHandle(Info(fileInfo).FileHandle), CancellationToken.None));
        return 0;
    });

    /// <summary>
    /// Not wrapped in Call: a failing close is only logged, and FUSE always receives 0.
    /// </summary>
    private int Release(nint path, nint fileInfo)
    {
        try
        {
            Run(_fileSystem.CloseAsync(new FileHandle(Info(fileInfo).FileHandle), CancellationToken.None));
        }
        catch (Exception exception)
        {
            _logger.LogError(
                _fileSystem.LogException(exception),
                "Closing {Path} failed.",
                _fileSystem.LogPath(ToPath(path)));
        }

        return 0;
    }

    private int MkDir(nint path, ushort mode) => Call(() =>
    {
        Run(_fileSystem.CreateDirectoryAsync(ToPath(path), CancellationToken.None));
        return 0;
    });

    private int Unlink(nint path) => Call(() =>
    {
        Run(_fileSystem.DeleteFileAsync(ToPath(path), CancellationToken.None));
        return 0;
    });

    private int RmDir(nint path) => Call(() =>
    {
        Run(_fileSystem.DeleteDirectoryAsync(ToPath(path), CancellationToken.None));
        return 0;
    });

    private int Rename(nint path, nint newPath) => Call(() =>
    {
        Run(_fileSystem.MoveAsync(ToPath(path), ToPath(newPath), true, CancellationToken.None));
        return 0;
    });

    /// <summary>
    /// Writes fixed values without consulting the bucket. It is not wrapped in Call and always
    /// returns 0.
    /// </summary>
    private unsafe int StatFs(nint path, nint statVfs)
    {
        *(DarwinStatVfs*)statVfs = new DarwinStatVfs
        {
            BlockSize = BlockSize,
            FragmentSize = BlockSize,
            Blocks = ReportedBlocks,
            BlocksFree = ReportedBlocks,
            BlocksAvailable = ReportedBlocks,
            Files = ReportedBlocks,
            FilesFree = ReportedBlocks,
            FilesAvailable = ReportedBlocks,
            NameMax = 255
        };
        return 0;
    }

    /// <summary>
    /// Blocks counts 512-byte units rounded up: a 1000-byte file gives (1000 + 511) / 512 = 2, and
    /// an empty file gives 0. The 0x80 bit is added to the mode only when the file system is
    /// writable.
    /// </summary>
    private unsafe void FillStat(nint stat, FileSystemEntry entry)
    {
        var modifiedAt = DarwinTimespec.From(entry.LastModified);
        var permissions = _fileSystem.IsReadOnly ? 0U : 0x80U;
        *(DarwinStat*)stat = new DarwinStat
        {
            Mode = entry.IsDirectory
                ? (ushort)(0x416D | permissions)
                : (ushort)(0x8124 | permissions),
            LinkCount = (ushort)(entry.IsDirectory ? 2 : 1),
            Uid = _uid,
            Gid = _gid,
            AccessTime = modifiedAt,
            ModificationTime = modifiedAt,
            ChangeTime = modifiedAt,
            BirthTime = modifiedAt,
            Size = entry.IsDirectory ? 0 : entry.Size,
            Blocks = entry.IsDirectory ? 0 : (entry.Size + 511) / 512,
            BlockSize = BlockSize
        };
    }

    /// <summary>
    /// NotFound becomes 2 and is returned as -2. AccessDenied becomes 30 on a read-only file system
    /// and 13 otherwise. Unlisted errors become 5.
    /// </summary>
    private int Call(Func<int> operation)
    {
        try
        {
            return operation();
        }
        catch (FileSystemException exception)
        {
            var error = exception.Error switch
            {
                FileSystemError.NotFound => 2, // ENOENT
                FileSystemError.AlreadyExists => 17, // EEXIST
                FileSystemError.NotADirectory => 20, // ENOTDIR
                FileSystemError.IsADirectory => 21, // EISDIR
                FileSystemError.DirectoryNotEmpty => 66, // ENOTEMPTY
                FileSystemError.InvalidPath => 22, // EINVAL
                FileSystemError.AccessDenied => _fileSystem.IsReadOnly
                    ? 30 // EROFS
                    : 13, // EACCES
                FileSystemError.InvalidHandle => 9, // EBADF
                _ => 5 // EIO
            };
            return -error;
        }
        catch (Exception exception)
        {
            // Exceptions other than FileSystemException are logged here before FUSE receives -5.
            _logger.LogError(
                _fileSystem.LogException(exception),
                "Unexpected error in a FUSE callback.");
            return -5; // EIO
        }
    }

    /// <summary>
    /// Marshal.PtrToStringUTF8 returns null for a null pointer, which falls back to the root path.
    /// </summary>
    private static string ToPath(nint path) => Marshal.PtrToStringUTF8(path) ?? "/";

    /// <summary>
    /// GetAwaiter().GetResult() rethrows the task's own exception rather than an
    /// AggregateException, which lets Call match FileSystemException.
    /// </summary>
    private static T Run<T>(Task<T> task) => task.GetAwaiter().GetResult();

    private static void Run(Task task) => task.GetAwaiter().GetResult();
}
