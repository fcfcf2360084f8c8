using System.Runtime.InteropServices;
using System.Security.Cryptography;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Domain.Services;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;

namespace S3BucketClient.Modules.Sync.Infrastructure.Local;

/// <summary>Builds a <see cref="LocalFileTree"/> over a folder on this computer.</summary>
public sealed class LocalFileTreeFactory : ILocalFileTreeFactory
{
    public ILocalFileTree Create(string rootPath) => new LocalFileTree(rootPath);
}

/// <summary>
/// The local side of a job: a plain folder. Relative paths use '/'; none may leave the root.
/// Deletions asked to go to the trash go to the desktop trash (the Windows recycle bin, the
/// freedesktop.org trash under XDG_DATA_HOME, ~/.Trash on macOS); where there is none they are
/// skipped with a warning.
/// </summary>
public sealed class LocalFileTree : ILocalFileTree
{
    private const int SharingViolation = 32;
    private const int LockViolation = 33;

    public LocalFileTree(string rootPath)
    {
        RootPath = Path.GetFullPath(rootPath);
    }

    public string RootPath { get; }

    public Task<bool> RootExistsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Directory.Exists(RootPath));

    public Task<IReadOnlyList<TreeEntry>> ListAsync(string relativeDirectory, CancellationToken cancellationToken)
    {
        var directory = new DirectoryInfo(Resolve(relativeDirectory));
        var prefix = Normalize(relativeDirectory);
        var entries = new List<TreeEntry>();
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0, RecurseSubdirectories = false };
        foreach (var info in directory.EnumerateFileSystemInfos("*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A linked folder could lead outside the root or round in a circle.
                if (info is DirectoryInfo && info.LinkTarget is not null) continue;
                entries.Add(ToEntry(info, prefix.Length == 0 ? info.Name : prefix + "/" + info.Name));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An entry that cannot be read is left out.
            }
        }

        return Task.FromResult<IReadOnlyList<TreeEntry>>(entries);
    }

    public Task<TreeEntry?> StatAsync(string relativePath, CancellationToken cancellationToken)
    {
        var full = Resolve(relativePath);
        FileSystemInfo? info = File.Exists(full) ? new FileInfo(full)
            : Directory.Exists(full) ? new DirectoryInfo(full)
            : null;
        return Task.FromResult(info is null ? null : ToEntry(info, Normalize(relativePath)));
    }

    public async Task<T> WithReadableFileAsync<T>(string relativePath, Func<string, Task<T>> use, CancellationToken cancellationToken)
    {
        var full = Resolve(relativePath);
        try
        {
            return await use(full);
        }
        catch (IOException exception) when (IsLocked(exception))
        {
            throw new LocalFileLockedException(relativePath, exception);
        }
    }

    public async Task ReplaceFromTemporaryAsync(string relativePath, Func<string, Task> fill, DateTimeOffset modified, CancellationToken cancellationToken)
    {
        var full = Resolve(relativePath);
        var temporary = Path.Combine(Path.GetDirectoryName(full)!, InternalNames.TemporaryName(Path.GetFileName(full)));
        try
        {
            await fill(temporary);
            cancellationToken.ThrowIfCancellationRequested();
            File.SetLastWriteTimeUtc(temporary, modified.UtcDateTime);
            File.Move(temporary, full, overwrite: true);
        }
        catch (IOException exception) when (IsLocked(exception))
        {
            throw new LocalFileLockedException(relativePath, exception);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    public Task CreateDirectoryAsync(string relativePath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Resolve(relativePath));
        return Task.CompletedTask;
    }

    public Task DeleteFileAsync(string relativePath, bool toTrash, CancellationToken cancellationToken)
    {
        var full = Resolve(relativePath);
        if (!File.Exists(full)) return Task.CompletedTask;
        try
        {
            if (toTrash) MoveToTrash(full, relativePath, isDirectory: false);
            else File.Delete(full);
        }
        catch (IOException exception) when (IsLocked(exception))
        {
            throw new LocalFileLockedException(relativePath, exception);
        }

        return Task.CompletedTask;
    }

    public Task DeleteEmptyDirectoryAsync(string relativePath, bool toTrash, CancellationToken cancellationToken)
    {
        var full = Resolve(relativePath);
        if (!Directory.Exists(full)) return Task.CompletedTask;
        if (Directory.EnumerateFileSystemEntries(full).Any()) throw new LocalDirectoryNotEmptyException(relativePath);
        if (toTrash) MoveToTrash(full, relativePath, isDirectory: true);
        else Directory.Delete(full);
        return Task.CompletedTask;
    }

    public Task MoveAsync(string relativePath, string newRelativePath, CancellationToken cancellationToken)
    {
        var from = Resolve(relativePath);
        var to = Resolve(newRelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        try
        {
            if (Directory.Exists(from)) Directory.Move(from, to);
            else File.Move(from, to);
        }
        catch (IOException exception) when (IsLocked(exception))
        {
            throw new LocalFileLockedException(relativePath, exception);
        }

        return Task.CompletedTask;
    }

    public async Task<string> ComputeMd5Async(string relativePath, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(Resolve(relativePath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
            return Convert.ToHexStringLower(await MD5.HashDataAsync(stream, cancellationToken));
        }
        catch (IOException exception) when (IsLocked(exception))
        {
            throw new LocalFileLockedException(relativePath, exception);
        }
    }

    /// <summary>The absolute path of a relative one; refuses any that leads out of the root.</summary>
    private string Resolve(string relativePath)
    {
        var relative = Normalize(relativePath);
        if (relative.Length == 0) return RootPath;
        var full = Path.GetFullPath(Path.Combine(RootPath, relative.Replace('/', Path.DirectorySeparatorChar)));
        var root = Path.EndsInDirectorySeparator(RootPath) ? RootPath : RootPath + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"The path leaves the sync folder: {relativePath}", nameof(relativePath));
        }

        return full;
    }

    private static string Normalize(string relativePath) => relativePath.Replace('\\', '/').Trim('/');

    private static TreeEntry ToEntry(FileSystemInfo info, string relativePath)
    {
        var isDirectory = info is DirectoryInfo;
        return new TreeEntry(
            relativePath,
            isDirectory,
            isDirectory ? 0 : ((FileInfo)info).Length,
            new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
            null,
            info.Name.StartsWith('.') || info.Attributes.HasFlag(FileAttributes.Hidden));
    }

    private static bool IsLocked(IOException exception) =>
        (exception.HResult & 0xFFFF) is SharingViolation or LockViolation;

    /// <summary>
    /// Moves a file or an empty folder to the desktop trash. Without one the step is skipped; a
    /// move that leaves the source behind is reported.
    /// </summary>
    private static void MoveToTrash(string fullPath, string relativePath, bool isDirectory)
    {
        var trash = OperatingSystem.IsWindows() ? "" : TrashDirectory() ?? throw new SyncSkipException(Strings.RecycleBinUnavailable);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                MoveToRecycleBin(fullPath);
            }
            else if (OperatingSystem.IsMacOS())
            {
                Directory.CreateDirectory(trash);
                var target = UniqueName(Path.GetFileName(fullPath), name => Path.Exists(Path.Combine(trash, name)));
                Move(fullPath, Path.Combine(trash, target), isDirectory);
            }
            else
            {
                MoveToFreedesktopTrash(trash, fullPath, isDirectory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && !IsLockedException(exception))
        {
            throw new SyncSkipException(Strings.RecycleBinUnavailable);
        }

        if (Path.Exists(fullPath)) throw new SyncSkipException(string.Format(Strings.RecycleBinFailed, relativePath));
    }

    /// <summary>
    /// The Windows recycle bin, through the shell's delete with undo, without any dialog. A failure
    /// comes back as an IOException carrying the shell's error code (32 when the file is in use).
    /// </summary>
    private static void MoveToRecycleBin(string fullPath)
    {
        var operation = new ShFileOperation
        {
            Function = 3, // FO_DELETE
            // The list of paths ends with a second NUL; the marshaller adds the first.
            From = fullPath + "\0",
            // FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI
            Flags = 0x0004 | 0x0010 | 0x0040 | 0x0400,
        };
        var result = SHFileOperation(ref operation);
        if (result != 0 || operation.AnyOperationsAborted)
        {
            throw new IOException($"The shell could not move {fullPath} to the recycle bin ({result}).", unchecked((int)0x80070000) | (result & 0xFFFF));
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOperation
    {
        public nint Window;
        public uint Function;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public nint NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOperation operation);

    private static bool IsLockedException(Exception exception) => exception is IOException io && IsLocked(io);

    /// <summary>
    /// The trash folder of this desktop: $XDG_DATA_HOME/Trash (default ~/.local/share/Trash) on
    /// freedesktop.org systems, ~/.Trash on macOS (Windows uses the recycle bin instead).
    /// </summary>
    private static string? TrashDirectory()
    {
        if (OperatingSystem.IsWindows()) return null;
        var home = Environment.GetEnvironmentVariable("HOME");
        if (OperatingSystem.IsMacOS()) return string.IsNullOrEmpty(home) ? null : Path.Combine(home, ".Trash");
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(dataHome) || !Path.IsPathRooted(dataHome))
        {
            if (string.IsNullOrEmpty(home)) return null;
            dataHome = Path.Combine(home, ".local", "share");
        }

        return Path.Combine(dataHome, "Trash");
    }

    /// <summary>
    /// The freedesktop.org trash: the name is reserved by creating its .trashinfo file (path and
    /// deletion time) before the item moves into files/.
    /// </summary>
    private static void MoveToFreedesktopTrash(string trash, string fullPath, bool isDirectory)
    {
        var files = Path.Combine(trash, "files");
        var info = Path.Combine(trash, "info");
        foreach (var folder in new[] { trash, files, info })
        {
            if (!Directory.Exists(folder) && !OperatingSystem.IsWindows()) Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var content = "[Trash Info]\nPath=" + EscapePath(fullPath)
            + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\n";
        var baseName = Path.GetFileName(fullPath);
        for (var attempt = 1; ; attempt++)
        {
            var name = attempt == 1 ? baseName : $"{Path.GetFileNameWithoutExtension(baseName)}.{attempt}{Path.GetExtension(baseName)}";
            var infoPath = Path.Combine(info, name + ".trashinfo");
            try
            {
                using var stream = new FileStream(infoPath, FileMode.CreateNew, FileAccess.Write);
                using var writer = new StreamWriter(stream);
                writer.Write(content);
            }
            catch (IOException) when (File.Exists(infoPath))
            {
                continue;
            }

            try
            {
                var target = Path.Combine(files, name);
                if (Path.Exists(target))
                {
                    File.Delete(infoPath);
                    continue;
                }

                Move(fullPath, target, isDirectory);
                return;
            }
            catch
            {
                File.Delete(infoPath);
                throw;
            }
        }
    }

    private static void Move(string from, string to, bool isDirectory)
    {
        if (!isDirectory)
        {
            File.Move(from, to);
            return;
        }

        // An empty folder: Directory.Move cannot cross volumes, so one is made and the old removed.
        try
        {
            Directory.Move(from, to);
        }
        catch (IOException)
        {
            Directory.CreateDirectory(to);
            Directory.Delete(from);
        }
    }

    private static string UniqueName(string name, Func<string, bool> exists)
    {
        var candidate = name;
        for (var attempt = 2; exists(candidate); attempt++)
        {
            candidate = $"{Path.GetFileNameWithoutExtension(name)}.{attempt}{Path.GetExtension(name)}";
        }

        return candidate;
    }

    /// <summary>The absolute path, percent-encoded segment by segment, as the trash spec wants.</summary>
    private static string EscapePath(string fullPath) =>
        string.Join('/', fullPath.Split('/').Select(Uri.EscapeDataString));
}
