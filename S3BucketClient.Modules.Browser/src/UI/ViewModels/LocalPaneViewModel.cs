using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.UI;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>The pane over the local machine. On Windows its root is the computer itself — the drive
/// list — exactly as Total Commander and Explorer have it. On Unix there is nothing above "/", so
/// the list starts there and "This PC" never appears.
/// </summary>
public sealed class LocalPaneViewModel : FilePaneViewModel
{
    /// <summary>The path that stands for the drive list.</summary>
    public const string ComputerPath = "";

    /// <summary>
    /// Decided once per process. Every drive-list branch reads it, so "" is a real location only on
    /// Windows.
    /// </summary>
    private static readonly bool HasDriveList = OperatingSystem.IsWindows();

    /// <summary>
    /// Shared by every listing. Unreadable entries are skipped instead of failing the whole
    /// listing, and system-flagged entries stay hidden.
    /// </summary>
    private static readonly EnumerationOptions ListOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System,
    };




    public LocalPaneViewModel(DialogService dialogService, OperationsViewModel operations, string startPath)
        : base(dialogService, operations)
    {
        // A local listing needs no connection, so the pane is ready from the start.
        IsReady = true;
        // Set before the first listing so Title and breadcrumbs already have a path while
        // NavigateAsync runs. Its task is not awaited.
        CurrentPath = startPath;
        NavigateAsync(startPath);
    }

    /// <summary>The profile directory, so opening the browser lands in the user's own home and never
    /// in "/" of whatever the working directory happens to be. The drive list only where there is one.
    /// </summary>
    public static string DefaultPath =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { Length: > 0 } home
            ? home
            : HasDriveList ? ComputerPath : "/";

    /// <remarks>
    /// The directory name, and "This PC" for the drive list — which has no path and no parent, only
    /// the ComputerPath root.
    /// </remarks>
    public override string Title => DisplayName(CurrentPath);

    public override string TabIcon => "Icon.HardDriveLine";

    public override bool IsRemote => false;

    public override string TransferLabel => Browser.Resources.Strings.Upload;

    public override string TransferIcon => "Icon.ArrowRightLine";

    /// <summary>The directory an upload lands in. Never "This PC" — uploading to "" would be wrong on
    /// every platform, and the toolbar disables Upload there instead.</summary>
    public string? TargetDirectory => CanModify(CurrentPath) ? CurrentPath : null;

    protected override Task<IReadOnlyList<BrowserEntryViewModel>> ListAsync(string path, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<BrowserEntryViewModel>>(() =>
        {
            // On Unix a "" path never takes this branch and falls through to DirectoryInfo below.
            if (HasDriveList && path == ComputerPath)
            {
                // Drives that are not ready are left out. Each entry's path is the drive's root
                // directory, so opening it enters the drive.
                return DriveInfo.GetDrives()
                    .Where(drive => drive.IsReady)
                    .Select(drive => new BrowserEntryViewModel(
                        new FileSystemEntry(drive.RootDirectory.FullName, DriveName(drive), true, 0L, default),
                        "Icon.HardDriveLine", false))
                    .ToList();
            }

            var directory = new DirectoryInfo(path);
            // A missing folder is reported as an error naming the path, not shown as an empty
            // listing.
            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException(string.Format(Browser.Resources.Strings.PathNotFound, path));
            }

            return directory.EnumerateFileSystemInfos("*", ListOptions)
                .Select(info => new BrowserEntryViewModel(new FileSystemEntry(
                    info.FullName,
                    info.Name,
                    info is DirectoryInfo,
                    (info as FileInfo)?.Length ?? 0L,
                    info.LastWriteTime), null, true)) // local times in, local times out
                .ToList();
        }, cancellationToken);

    protected override IReadOnlyList<(string Label, string Path)> BuildBreadcrumbs(string path)
    {
        var crumbs = new List<(string, string)>();
        // On Windows "This PC" heads every trail, even the drive list's own. On Unix the trail
        // starts at the root directory.
        if (HasDriveList)
        {
            crumbs.Add((Browser.Resources.Strings.ThisPC, ComputerPath));
        }

        if (path == ComputerPath)
        {
            return crumbs;
        }

        // Down from the root, so "C: / Users / Public".
        var ancestors = new Stack<DirectoryInfo>();
        // Parent is null only at the root, which ends the walk. The stack reverses the upward
        // order: "C:\Users\Public" pushes Public, Users, C:\ and yields C:\ first.
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            ancestors.Push(current);
        }

        foreach (var ancestor in ancestors)
        {
            crumbs.Add((DisplayName(ancestor.FullName), ancestor.FullName));
        }

        return crumbs;
    }

    protected override string? ParentOf(string path)
    {
        // The drive list is its own parent, so going up from it stays put.
        if (path == ComputerPath)
        {
            return ComputerPath;
        }

        // A drive root's parent is the computer itself.
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        // Without the trim, GetParent("C:\Users\") would return "C:\Users" itself. A root has no
        // parent, so null leads to the drive list on Windows or "/" on Unix.
        var parent = Directory.GetParent(trimmed is { Length: > 0 } ? trimmed : path)?.FullName;
        return parent ?? (HasDriveList ? ComputerPath : "/");
    }

    /// <summary>
    /// On Unix "/" cannot go up. On Windows every real path can, because a drive root goes up to
    /// the drive list.
    /// </summary>
    protected override bool CanGoUp(string path) => path != ComputerPath && (HasDriveList || Path.GetPathRoot(path) != path);

    /// <summary>
    /// Only the drive list refuses creating, renaming and uploading.
    /// </summary>
    protected override bool CanModify(string path) => !HasDriveList || path != ComputerPath;



    /// <summary>
    /// Trailing separators are ignored, so "C:\Users\" and "C:\Users" are the same place.
    /// </summary>
    protected override bool PathsEqual(string left, string right) =>
        string.Equals(Path.TrimEndingDirectorySeparator(left), Path.TrimEndingDirectorySeparator(right), PathComparison);

    protected override StringComparison PrefixComparison => PathComparison;

    protected override bool IsBelow(string path, string root)
    {
        // Every real path is below the drive list, but the list is not below itself.
        if (HasDriveList && root == ComputerPath)
        {
            return path != ComputerPath;
        }

        // The separator keeps "C:\Users2" from counting as below "C:\Users". A root already ending
        // in one, such as "/" or "C:\", is used as is.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        // Strictly longer, so the root itself is not below itself.
        return trimmed.Length > prefix.Length && trimmed.StartsWith(prefix, PathComparison);
    }

    /// <summary>Case-sensitive on Linux, case-insensitive elsewhere.</summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Every file under the root whose root-relative path starts with the prefix, walking down into
    /// nested directories off the dispatcher. Reparse points are not descended into, so a link cycle
    /// cannot trap the walk.
    /// </summary>
    protected override Task<IReadOnlyList<BrowserEntryViewModel>> SearchFilesAsync(
        string root, string prefix, int limit, IProgress<int> progress, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<BrowserEntryViewModel>>(() =>
        {
            // The relative paths below are taken against this full form of the root, so a relative
            // root still yields paths relative to the searched folder.
            var rootFull = Path.GetFullPath(root);
            if (!Directory.Exists(rootFull))
            {
                throw new DirectoryNotFoundException(string.Format(Browser.Resources.Strings.PathNotFound, root));
            }

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                // No system files, as the top-level listing has none either.
                AttributesToSkip = FileAttributes.System,
            };

            var enumeration = new System.IO.Enumeration.FileSystemEnumerable<BrowserEntryViewModel>(
                rootFull,
                (ref found) =>
                {
                    var fullPath = found.ToFullPath();
                    // The UTC time converted to local, matching the top-level listing, which uses
                    // LastWriteTime.
                    var entry = new FileSystemEntry(
                        fullPath, found.FileName.ToString(), false,
                        found.Length, found.LastWriteTimeUtc.ToLocalTime());
                    return new BrowserEntryViewModel(entry, null, false, RelativeTo(fullPath));

                    // The root-relative path with forward slashes, as the download uses it.
                    string RelativeTo(string fullPath) => Path.GetRelativePath(rootFull, fullPath).Replace('\\', '/');
                },
                options)
            {
                // Files only; directories are walked but not reported.
                ShouldIncludePredicate = (ref found) => !found.IsDirectory &&
                                                        Path.GetRelativePath(rootFull, found.ToFullPath()).Replace('\\', '/').StartsWith(prefix, PathComparison),
                ShouldRecursePredicate = (ref found) =>
                {
                    // A reparse-point directory is neither entered nor reported.
                    if ((found.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        return false; // Not followed, so a cycle cannot trap the walk.
                    }

                    var folder = Path.GetRelativePath(rootFull, found.ToFullPath()).Replace('\\', '/');
                    // Pruning. A folder is entered only if its relative path can still lead to a
                    // match, so a prefix like "photos/raw" skips unrelated subtrees entirely.
                    return SearchPrefix.MayContainMatches(folder, prefix, PathComparison);
                },
            };

            var found = new List<BrowserEntryViewModel>();
            foreach (var item in enumeration)
            {
                // Checked per item, so a cancel stops the walk between files, not only before the
                // task starts.
                cancellationToken.ThrowIfCancellationRequested();
                found.Add(item);
                // Progress only every 250 files, so a search that finds fewer reports nothing
                // through it.
                if (found.Count % 250 == 0)
                {
                    progress.Report(found.Count);
                }

                // The result holds at most limit items. The list alone does not show whether more
                // existed.
                if (found.Count >= limit)
                {
                    break;
                }
            }

            return (IReadOnlyList<BrowserEntryViewModel>)found;
        }, cancellationToken);



    protected override Task CreateFolderAsync(string directory, string name, CancellationToken cancellationToken)
    {
        var target = Path.Combine(directory, name);
        // Without this check an existing folder would not raise, since CreateDirectory accepts an
        // existing directory. A file of that name also blocks the folder.
        if (Directory.Exists(target) || File.Exists(target))
        {
            throw new IOException(string.Format(Browser.Resources.Strings.AlreadyExistsHere, name));
        }

        Directory.CreateDirectory(target);
        return Task.CompletedTask;
    }

    protected override Task RenameAsync(BrowserEntryViewModel entry, string newName, CancellationToken cancellationToken)
    {
        // The new name stays in the entry's own folder. CurrentPath is used only when the path has
        // no directory part.
        var destination = Path.Combine(Path.GetDirectoryName(entry.Entry.Path) ?? CurrentPath, newName);
        if (entry.IsDirectory)
        {
            Directory.Move(entry.Entry.Path, destination);
        }
        else
        {
            File.Move(entry.Entry.Path, destination);
        }

        return Task.CompletedTask;
    }

    /// <summary>The system opens the file in its own application.</summary>
    protected override async Task OpenFileAsync(BrowserEntryViewModel entry) =>
        await DialogService.OpenUrl.Handle(new Uri(entry.Entry.Path)).ToTask();

    protected override IPreviewSource CreatePreviewSource(FileSystemEntry entry) => new LocalPreviewSource(entry.Path);

    protected override void EnqueueDelete(IReadOnlyList<BrowserEntryViewModel> entries)
    {
        var directory = CurrentPath; // The listing to refresh when they are done — not the one showing then.
        foreach (var entry in entries)
        {
            var path = entry.Entry.Path;
            // One queued operation per entry. Each one refreshes the captured folder when it
            // succeeds.
            Operations.Enqueue(OperationKind.Delete, path, Browser.Resources.Strings.Deleted,
                _ => Task.FromResult(0L),
                (operation, _) => Task.Run(() => S3BucketClient.Modules.Browser.Application.Interactors.FileTransferInteractor.DeleteLocal(path), operation.CancellationToken),
                completed: () => ReloadIfShowingAsync(directory));
        }
    }

    /// <summary>The folder's own name, the root itself for a drive root or "/", and "This PC" for the
    /// drive list.</summary>
    private static string DisplayName(string path)
    {
        if (HasDriveList && path == ComputerPath)
        {
            return Browser.Resources.Strings.ThisPC;
        }

        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        // An empty name means a root: "C:\" shows as "C:", and "/" stays "/".
        return !string.IsNullOrEmpty(name) ? name : path.TrimEnd('\\') is { Length: > 0 } trimmed ? trimmed : "/";
    }

    /// <summary>The drive's root, with its volume label when it has one.</summary>
    private static string DriveName(DriveInfo drive)
    {
        // "C:\" becomes "C:".
        var root = drive.Name.TrimEnd('\\');
        try
        {
            // Reading the label can throw IOException for a drive without media, hence the
            // bare-root fallback.
            return string.IsNullOrWhiteSpace(drive.VolumeLabel) ? root : $"{root} ({drive.VolumeLabel})";
        }
        catch (IOException)
        {
            return root; // No media.
        }
    }
}
