/*
 * Turns a FileSystemEntry into display values for one browser row: an icon key, a formatted size
 * and date, the directory part of its path under the listed root, and a dimmed opacity for deleted
 * entries.
 */
using System.Globalization;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

public sealed class BrowserEntryViewModel : ViewModelBase
{
    private static readonly string[] SizeUnits = ["B", "KB", "MB", "GB", "TB"];
    private readonly string? _icon;
    private readonly bool _showDirectoryDate;

    public BrowserEntryViewModel(
        FileSystemEntry entry,
        string? icon = null,
        bool showDirectoryDate = false,
        string? relativePath = null,
        bool isDeleted = false)
    {
        Entry = entry;
        _icon = icon;
        _showDirectoryDate = showDirectoryDate;
        // With no relative path given, the entry counts as root-level, so LocationDisplay is
        // empty.
        RelativePath = relativePath ?? entry.Name;
        IsDeleted = isDeleted;
    }

    public FileSystemEntry Entry { get; }

    public string Name => Entry.Name;

    public bool IsDirectory => Entry.IsDirectory;

    public bool IsDeleted { get; }

    public double RowOpacity => IsDeleted ? 0.5 : 1.0;

    /// <summary>
    /// Relative path from the listed root (e.g. "subfolder/file.txt" or just "file.txt" at root level).
    /// </summary>
    public string RelativePath { get; }

    /// <summary>
    /// Directory portion of RelativePath (e.g. "subfolder/" or "" for root-level).
    /// </summary>
    public string LocationDisplay
    {
        get
        {
            // This guards the slice below. For example, RelativePath "sub/a.txt" with Name "a.txt"
            // gives "sub/".
            if (RelativePath.Length <= Name.Length)
                return "";
            return RelativePath[..^Name.Length];
        }
    }

    public bool HasLocation => LocationDisplay.Length > 0;

    /// <summary>
    /// An explicit icon wins; otherwise unreadable entries get the warning icon before the folder
    /// or file choice is made.
    /// </summary>
    public string Icon => _icon ?? (Entry.IsUnreadable ? "Icon.ErrorWarningLine" : IsDirectory ? "Icon.Folder3Line" : "Icon.FileLine");

    public bool IsUnreadable => Entry.IsUnreadable;

    public string? UnreadableTooltip => Entry.IsUnreadable ? Strings.UnreadableEntryTooltip : null;

    public string SizeDisplay => IsDirectory ? "" : FormatSize(Entry.Size);

    /// <summary>
    /// Directories show no date unless showDirectoryDate is set, and a default timestamp shows as
    /// empty.
    /// </summary>
    public string ModifiedDisplay => (!IsDirectory || _showDirectoryDate) && Entry.LastModified != default
        ? Entry.LastModified.LocalDateTime.ToString(
            "yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture)
        : "";

    public static string FormatSize(long bytes)
    {
        var value = (double)bytes;
        var unitIndex = 0;

        // Stops at TB even when the value is larger. For example, 1536 bytes gives 1.5 with index
        // 1.
        while (value >= 1024d && unitIndex < SizeUnits.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        // Scaled values keep one decimal below 10, so 1536 prints "1.5 KB" while 20480 prints "20
        // KB".
        return unitIndex == 0
            ? $"{bytes} B"
            : $"{value.ToString(value < 10d ? "0.0" : "0", CultureInfo.InvariantCulture)} {SizeUnits[unitIndex]}";
    }
}
