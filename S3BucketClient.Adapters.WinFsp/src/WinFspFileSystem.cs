/*
 * Serves WinFsp's user-mode file system callbacks by calling the bucket file system and blocking
 * on each async call until it finishes. Create and Open return a NodeContext as the file node.
 * Every later callback receives it back: directories carry an entry snapshot, and files carry an
 * open handle whose live entry supplies sizes and times. Failures propagate as exceptions out of
 * callbacks and are turned into NTSTATUS codes by ExceptionHandler. Unmounted completes
 * UnmountedTask, which mount sessions expose as their completion.
 */
using System.Buffers;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using Fsp;
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;
using S3BucketClient.Modules.FileSystem.Contracts;
using Microsoft.Extensions.Logging;

namespace S3BucketClient.Adapters.WinFsp;

/// <summary>
/// Adapts the bucket file system to WinFsp's user-mode file system host API.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WinFspFileSystem : FileSystemBase
{
    public const int StatusSuccess = 0;
    /// <summary>
    /// Raw NTSTATUS values that the callbacks return to WinFsp; FileSystemException errors are
    /// mapped onto them in ExceptionHandler.
    /// </summary>
    private const int StatusEndOfFile = unchecked((int)0xc0000011);
    private const int StatusInvalidHandle = unchecked((int)0xc0000008);
    private const int StatusAccessDenied = unchecked((int)0xc0000022);
    private const int StatusObjectNameInvalid = unchecked((int)0xc0000033);
    private const int StatusObjectNameNotFound = unchecked((int)0xc0000034);
    private const int StatusObjectNameCollision = unchecked((int)0xc0000035);
    private const int StatusMediaWriteProtected = unchecked((int)0xc00000a2);
    private const int StatusFileIsADirectory = unchecked((int)0xc00000ba);
    private const int StatusDirectoryNotEmpty = unchecked((int)0xc0000101);
    private const int StatusNotADirectory = unchecked((int)0xc0000103);
    private const int StatusIoDeviceError = unchecked((int)0xc0000185);
    private const uint FileDirectoryFile = 0x00000001;
    private const uint CleanupDeleteFlag = 0x00000001;
    private const uint FileAttributeReadOnly = 0x00000001;
    private const uint FileAttributeDirectory = 0x00000010;
    private const uint FileAttributeArchive = 0x00000020;
    private const ulong AllocationUnit = 4096;
    /// <summary>
    /// 1024 to the fifth power bytes (1 PiB), reported as both total and free space whatever the
    /// bucket actually holds.
    /// </summary>
    private const ulong ReportedVolumeSize = 1024UL * 1024 * 1024 * 1024 * 1024;
    /// <summary>
    /// Built once and shared by every node, because GetSecurityByName and GetSecurity hand back the
    /// same descriptor for all paths.
    /// </summary>
    private static readonly byte[] DefaultSecurityDescriptor = CreateDefaultSecurityDescriptor();
    private readonly IBucketFileSystem _fileSystem;
    private readonly string _volumeLabel;
    private readonly ILogger _logger;
    /// <summary>
    /// Continuations run asynchronously so code awaiting unmount does not run on the WinFsp thread
    /// that calls Unmounted.
    /// </summary>
    private readonly TaskCompletionSource _unmounted = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WinFspFileSystem(IBucketFileSystem fileSystem, string volumeLabel, ILogger logger)
    {
        _fileSystem = fileSystem;
        // Longer labels are cut to their first 32 characters, so a 40-character label keeps only
        // characters 1 to 32.
        _volumeLabel = volumeLabel.Length > 32 ? volumeLabel[..32] : volumeLabel;
        _logger = logger;
    }

    public Task UnmountedTask => _unmounted.Task;

    /// <summary>
    /// Configures the host before it mounts; the sector size matches AllocationUnit, so the
    /// allocation sizes computed in ToFileInfo line up with whole sectors.
    /// </summary>
    public override int Init(object hostObject)
    {
        var host = (FileSystemHost)hostObject;
        host.SectorSize = 4096;
        host.SectorsPerAllocationUnit = 1;
        host.MaxComponentLength = 255;
        host.FileInfoTimeout = 1000;
        host.CaseSensitiveSearch = true;
        host.CasePreservedNames = true;
        host.UnicodeOnDisk = true;
        host.PersistentAcls = true;
        host.VolumeCreationTime = (ulong)DateTime.Now.ToFileTimeUtc();
        // Milliseconds since DateTime's epoch, truncated to 32 bits by the cast, so the serial
        // differs between mounts.
        host.VolumeSerialNumber = (uint)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
        host.FileSystemName = "S3";
        return StatusSuccess;
    }

    /// <summary>
    /// TrySetResult makes a repeated notification harmless.
    /// </summary>
    public override void Unmounted(object host) => _unmounted.TrySetResult();

    /// <summary>
    /// Maps exceptions from the callbacks to status codes. For example, FileContext throws
    /// IsADirectory when a read reaches a directory node, and that becomes StatusFileIsADirectory.
    /// </summary>
    public override int ExceptionHandler(Exception ex)
    {
        if (ex is FileSystemException fileSystemException)
        {
            return fileSystemException.Error switch
            {
                FileSystemError.NotFound => StatusObjectNameNotFound,
                FileSystemError.AlreadyExists => StatusObjectNameCollision,
                FileSystemError.NotADirectory => StatusNotADirectory,
                FileSystemError.IsADirectory => StatusFileIsADirectory,
                FileSystemError.DirectoryNotEmpty => StatusDirectoryNotEmpty,
                FileSystemError.InvalidPath => StatusObjectNameInvalid,
                FileSystemError.AccessDenied => _fileSystem.IsReadOnly ? StatusMediaWriteProtected : StatusAccessDenied,
                FileSystemError.InvalidHandle => StatusInvalidHandle,
                _ => StatusIoDeviceError,
            };
        }

        // Anything that is not a FileSystemException is logged and reported as a device I/O error.
        _logger.LogError(_fileSystem.LogException(ex), "Unexpected error in a WinFsp callback.");
        return StatusIoDeviceError;
    }

    public override int GetVolumeInfo(out VolumeInfo volumeInfo)
    {
        volumeInfo = default;
        volumeInfo.TotalSize = ReportedVolumeSize;
        volumeInfo.FreeSize = ReportedVolumeSize;
        _ = volumeInfo.SetVolumeLabel(_volumeLabel);
        return StatusSuccess;
    }

    /// <summary>
    /// A missing path is returned as a status rather than thrown. The descriptor is replaced only
    /// when the caller supplied an array to receive it.
    /// </summary>
    public override int GetSecurityByName(string fileName, out uint fileAttributes, ref byte[] securityDescriptor)
    {
        FileSystemEntry? entry = Run(_fileSystem.GetEntryAsync(fileName, CancellationToken.None));
        if (entry is null)
        {
            fileAttributes = 0;
            return StatusObjectNameNotFound;
        }

        fileAttributes = Attributes(entry);
        if (securityDescriptor is not null)
        {
            securityDescriptor = DefaultSecurityDescriptor;
        }

        return StatusSuccess;
    }

    public override int Create(
        string fileName,
        uint createOptions,
        uint grantedAccess,
        uint fileAttributes,
        byte[]? securityDescriptor,
        ulong allocationSize,
        out object fileNode,
        out object fileDesc,
        out FileInfo fileInfo,
        out string normalizedName)
    {
        fileDesc = null!;
        normalizedName = null!;
        // For directories, the new entry is read back after creation so the node holds a real
        // entry snapshot; if it has vanished, NotFound is thrown.
        if ((createOptions & FileDirectoryFile) != 0)
        {
            Run(_fileSystem.CreateDirectoryAsync(fileName, CancellationToken.None));
            var directory = NodeContext.ForDirectory(Run(_fileSystem.GetEntryAsync(fileName, CancellationToken.None))
                ?? throw FileSystemException.NotFound(fileName));
            fileNode = directory;
            fileInfo = ToFileInfo(directory.Entry!);
            return StatusSuccess;
        }

        // CreateNew with write access, so an existing file name fails instead of being opened.
        FileHandle handle = Run(_fileSystem.OpenFileAsync(fileName, new FileOpenOptions(FileOpenMode.CreateNew, true), CancellationToken.None));
        var file = NodeContext.ForFile(fileName, handle);
        fileNode = file;
        fileInfo = CurrentFileInfo(file);
        return StatusSuccess;
    }

    public override int Open(string fileName, uint createOptions, uint grantedAccess, out object fileNode, out object fileDesc, out FileInfo fileInfo, out string normalizedName)
    {
        fileDesc = null!;
        normalizedName = null!;
        // Directories get an entry-only node with no handle. Files are opened, writable unless the
        // bucket file system is read-only, and keyed by the entry's own path.
        FileSystemEntry entry = Run(_fileSystem.GetEntryAsync(fileName, CancellationToken.None))
            ?? throw FileSystemException.NotFound(fileName);
        if (entry.IsDirectory)
        {
            fileNode = NodeContext.ForDirectory(entry);
            fileInfo = ToFileInfo(entry);
            return StatusSuccess;
        }

        var options = new FileOpenOptions(FileOpenMode.Open, !_fileSystem.IsReadOnly);
        FileHandle handle = Run(_fileSystem.OpenFileAsync(fileName, options, CancellationToken.None));
        var file = NodeContext.ForFile(entry.Path, handle);
        fileNode = file;
        fileInfo = CurrentFileInfo(file);
        return StatusSuccess;
    }

    /// <summary>
    /// Truncates to zero through the handle; the requested attributes and allocation size are not
    /// applied.
    /// </summary>
    public override int Overwrite(object fileNode, object fileDesc, uint fileAttributes, bool replaceFileAttributes, ulong allocationSize, out FileInfo fileInfo)
    {
        var file = FileContext(fileNode);
        Run(_fileSystem.SetLengthAsync(file.Handle!.Value, 0, CancellationToken.None));
        fileInfo = CurrentFileInfo(file);
        return StatusSuccess;
    }

    /// <summary>
    /// Deletion happens here, not in CanDelete, and only when WinFsp sets the delete flag. Because
    /// the method returns nothing, a failed delete can only be logged.
    /// </summary>
    public override void Cleanup(object fileNode, object fileDesc, string fileName, uint flags)
    {
        if ((flags & CleanupDeleteFlag) == 0 || fileNode is not NodeContext context)
        {
            return;
        }

        try
        {
            if (context.IsDirectory)
            {
                Run(_fileSystem.DeleteDirectoryAsync(context.Path, CancellationToken.None));
            }
            else
            {
                Run(_fileSystem.DeleteFileAsync(context.Path, CancellationToken.None));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(_fileSystem.LogException(ex), "Deleting {Path} failed.", _fileSystem.LogPath(context.Path));
        }
    }

    public override void Close(object fileNode, object fileDesc)
    {
        // Only file nodes hold a handle; directory nodes have nothing to close.
        if (fileNode is not NodeContext { Handle: { } handle } context)
        {
            return;
        }

        try
        {
            Run(_fileSystem.CloseAsync(handle, CancellationToken.None));
        }
        catch (Exception ex)
        {
            _logger.LogError(_fileSystem.LogException(ex), "Closing {Path} failed.", _fileSystem.LogPath(context.Path));
        }
    }

    public override int Read(object fileNode, object fileDesc, nint buffer, ulong offset, uint length, out uint bytesTransferred)
    {
        var file = FileContext(fileNode);
        // The size comes from the open handle's live entry, so it includes earlier writes through
        // this handle.
        ulong fileSize = (ulong)_fileSystem.GetOpenFileEntry(file.Handle!.Value).Size;
        if (offset >= fileSize)
        {
            bytesTransferred = 0;
            return StatusEndOfFile;
        }

        // Clamps the read to the bytes that remain: with a size of 10000, offset 8192 and length
        // 4096, count is 10000 − 8192 = 1808.
        int count = (int)Math.Min(length, fileSize - offset);
        // The pooled array may be longer than count, so both the read and the copy are limited to
        // the requested and returned byte counts.
        byte[] rented = ArrayPool<byte>.Shared.Rent(count);
        try
        {
            int result = Run(_fileSystem.ReadAsync(file.Handle.Value, (long)offset, rented.AsMemory(0, count), CancellationToken.None));
            System.Runtime.InteropServices.Marshal.Copy(rented, 0, buffer, result);
            bytesTransferred = (uint)result;
            return StatusSuccess;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    public override int Write(object fileNode, object fileDesc, nint buffer, ulong offset, uint length, bool writeToEndOfFile, bool constrainedIo, out uint bytesTransferred, out FileInfo fileInfo)
    {
        var file = FileContext(fileNode);
        FileHandle handle = file.Handle!.Value;
        ulong fileSize = (ulong)_fileSystem.GetOpenFileEntry(handle).Size;
        // Constrained I/O never extends the file. An offset at or past the end writes nothing but
        // still succeeds; with a size of 100, offset 90 and length 20, only 10 bytes are written.
        if (constrainedIo)
        {
            if (offset >= fileSize)
            {
                bytesTransferred = 0;
                fileInfo = CurrentFileInfo(file);
                return StatusSuccess;
            }

            length = (uint)Math.Min(length, fileSize - offset);
        }
        else if (writeToEndOfFile)
        {
            // Append mode ignores the caller's offset and writes at the current end.
            offset = fileSize;
        }

        byte[] rented = ArrayPool<byte>.Shared.Rent((int)length);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(buffer, rented, 0, (int)length);
            Run(_fileSystem.WriteAsync(handle, (long)offset, rented.AsMemory(0, (int)length), CancellationToken.None));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }

        // Reports the full clamped length as written, because WriteAsync returns no count.
        bytesTransferred = length;
        fileInfo = CurrentFileInfo(file);
        return StatusSuccess;
    }

    public override int Flush(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        // A call without a NodeContext succeeds without flushing anything.
        if (fileNode is not NodeContext context)
        {
            fileInfo = default;
            return StatusSuccess;
        }

        // Directory nodes have no handle, so only their info is returned.
        if (context.Handle is { } handle)
        {
            Run(_fileSystem.FlushAsync(handle, CancellationToken.None));
        }

        fileInfo = CurrentFileInfo(context);
        return StatusSuccess;
    }

    public override int GetFileInfo(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = CurrentFileInfo((NodeContext)fileNode);
        return StatusSuccess;
    }

    /// <summary>
    /// Attribute and timestamp changes are accepted but not stored; the current info is returned
    /// unchanged.
    /// </summary>
    public override int SetBasicInfo(object fileNode, object fileDesc, uint fileAttributes, ulong creationTime, ulong lastAccessTime, ulong lastWriteTime, ulong changeTime, out FileInfo fileInfo)
    {
        fileInfo = CurrentFileInfo((NodeContext)fileNode);
        return StatusSuccess;
    }

    public override int SetFileSize(object fileNode, object fileDesc, ulong newSize, bool setAllocationSize, out FileInfo fileInfo)
    {
        var file = FileContext(fileNode);
        FileHandle handle = file.Handle!.Value;
        ulong currentLength = (ulong)_fileSystem.GetOpenFileEntry(handle).Size;
        // A plain size change always applies. An allocation-size request applies only when it
        // shrinks below the current length: with a length of 1000, an allocation of 4096 does
        // nothing, while 500 truncates the file to 500.
        if (!setAllocationSize || newSize < currentLength)
        {
            Run(_fileSystem.SetLengthAsync(handle, (long)newSize, CancellationToken.None));
        }

        fileInfo = CurrentFileInfo(file);
        return StatusSuccess;
    }

    /// <summary>
    /// Runs before Cleanup performs the deletion. It rejects every delete on a read-only file
    /// system and any directory whose listing is non-empty.
    /// </summary>
    public override int CanDelete(object fileNode, object fileDesc, string fileName)
    {
        var context = (NodeContext)fileNode;
        if (_fileSystem.IsReadOnly)
        {
            return StatusMediaWriteProtected;
        }

        if (context.IsDirectory && Run(_fileSystem.ListDirectoryAsync(context.Path, CancellationToken.None)).Count > 0)
        {
            return StatusDirectoryNotEmpty;
        }

        return StatusSuccess;
    }

    public override int Rename(object fileNode, object fileDesc, string fileName, string newFileName, bool replaceIfExists)
    {
        // Moves by the names WinFsp passes in, then updates only this node's path, so a later
        // Cleanup delete or log message uses the new name.
        Run(_fileSystem.MoveAsync(fileName, newFileName, replaceIfExists, CancellationToken.None));
        if (fileNode is NodeContext context)
        {
            context.Path = newFileName;
        }

        return StatusSuccess;
    }

    public override int GetSecurity(object fileNode, object fileDesc, ref byte[] securityDescriptor)
    {
        securityDescriptor = DefaultSecurityDescriptor;
        return StatusSuccess;
    }

    /// <summary>
    /// Incoming descriptors are discarded; every node keeps reporting DefaultSecurityDescriptor.
    /// </summary>
    public override int SetSecurity(object fileNode, object fileDesc, AccessControlSections sections, byte[] securityDescriptor)
        => StatusSuccess;

    /// <summary>
    /// On the first call, context is null, and a snapshot of the listing is built and stored in it
    /// as an enumerator. Each call then yields one entry, and the method returns false once the
    /// snapshot is exhausted.
    /// </summary>
    public override bool ReadDirectoryEntry(object fileNode, object fileDesc, string? pattern, string? marker, ref object context, out string fileName, out FileInfo fileInfo)
    {
        if (context is null)
        {
            var directory = (NodeContext)fileNode;
            List<(string Name, FileInfo Info)> items = [];
            // The root gets no "." or "..". Elsewhere both take the directory's own info.
            if (directory.Path is not ("\\" or "/" or ""))
            {
                FileInfo directoryInfo = ToFileInfo(directory.Entry!);
                items.Add((".", directoryInfo));
                items.Add(("..", directoryInfo));
            }

            foreach (FileSystemEntry entry in Run(_fileSystem.ListDirectoryAsync(directory.Path, CancellationToken.None)))
            {
                items.Add((entry.Name, ToFileInfo(entry)));
            }

            // Keeps only names ordinally after marker, so a resumed listing continues past the
            // last name returned. The sort is ordinal, in line with the case-sensitive search set
            // in Init.
            context = items.Where(entry => marker is null || string.CompareOrdinal(entry.Name, marker) > 0).OrderBy(entry => entry.Name, StringComparer.Ordinal).ToList().GetEnumerator();
        }

        var enumerator = (IEnumerator<(string Name, FileInfo Info)>)context;
        if (enumerator.MoveNext())
        {
            fileName = enumerator.Current.Name;
            fileInfo = enumerator.Current.Info;
            return true;
        }

        fileName = null!;
        fileInfo = default;
        return false;
    }

    private FileInfo CurrentFileInfo(NodeContext context)
    {
        // File nodes read the handle's live entry, and directory nodes use the snapshot taken when
        // they were opened.
        FileSystemEntry entry = context.Handle is { } handle ? _fileSystem.GetOpenFileEntry(handle) : context.Entry!;
        return ToFileInfo(entry);
    }

    private FileInfo ToFileInfo(FileSystemEntry entry)
    {
        // All four timestamps come from LastModified.
        ulong time = (ulong)entry.LastModified.ToFileTime();
        ulong size = (ulong)entry.Size;
        return new FileInfo
        {
            FileAttributes = Attributes(entry),
            FileSize = size,
            AllocationSize = (size + AllocationUnit - 1) / AllocationUnit * AllocationUnit,
            CreationTime = time,
            LastAccessTime = time,
            LastWriteTime = time,
            ChangeTime = time,
        };
    }

    private uint Attributes(FileSystemEntry entry)
    {
        if (entry.IsDirectory)
        {
            return FileAttributeDirectory;
        }

        // Files are always Archive, plus ReadOnly when the bucket file system is read-only.
        return _fileSystem.IsReadOnly ? FileAttributeArchive | FileAttributeReadOnly : FileAttributeArchive;
    }

    private static NodeContext FileContext(object fileNode)
    {
        var context = (NodeContext)fileNode;
        // A node without a handle is a directory, so file-only callbacks fail with IsADirectory.
        return context.Handle is not null ? context : throw FileSystemException.IsADirectory(context.Path);
    }

    /// <summary>
    /// Blocks the WinFsp callback thread until the task ends; GetResult rethrows the task's own
    /// exception rather than an AggregateException, which is what ExceptionHandler matches on.
    /// </summary>
    private static T Run<T>(Task<T> task) => task.GetAwaiter().GetResult();

    private static void Run(Task task) => task.GetAwaiter().GetResult();

    private static byte[] CreateDefaultSecurityDescriptor()
    {
        // Parses the SDDL text once and converts it to the self-relative binary form returned by
        // the security callbacks.
        var descriptor = new RawSecurityDescriptor("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;WD)");
        byte[] bytes = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(bytes, 0);
        return bytes;
    }

    /// <summary>
    /// Per-open state passed back by WinFsp as the file node. Path is mutable only so Rename can
    /// update it.
    /// </summary>
    private sealed class NodeContext
    {
        private NodeContext(string path, bool isDirectory, FileHandle? handle, FileSystemEntry? entry)
        {
            Path = path;
            IsDirectory = isDirectory;
            Handle = handle;
            Entry = entry;
        }

        public string Path { get; set; }

        public bool IsDirectory { get; }

        public FileHandle? Handle { get; }

        public FileSystemEntry? Entry { get; }

        public static NodeContext ForDirectory(FileSystemEntry entry) => new(entry.Path, true, null, entry);

        /// <summary>
        /// File nodes carry a placeholder entry, because CurrentFileInfo reads sizes and times
        /// through the handle instead.
        /// </summary>
        public static NodeContext ForFile(string path, FileHandle handle) => new(path, false, handle, new FileSystemEntry(path, "", false, 0, DateTimeOffset.UnixEpoch, null));
    }
}
