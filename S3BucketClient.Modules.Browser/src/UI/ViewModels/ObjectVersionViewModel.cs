/*
 * Wraps one stored object version and derives what its version history row shows: flags, marker
 * symbol, local modification time, size text and a shortened id.
 */
using System.Globalization;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>A single version of an object, one row in the version history.</summary>
public sealed class ObjectVersionViewModel : ViewModelBase
{
    public ObjectVersionViewModel(ObjectVersion version)
    {
        Version = version;
    }

    public ObjectVersion Version { get; }

    public bool IsLatest => Version.IsLatest;

    public bool IsDeleteMarker => Version.IsDeleteMarker;

    /// <summary>
    /// Current means the newest version that still holds data. A latest delete marker is not
    /// current, so its state text reads as deleted now.
    /// </summary>
    public bool IsCurrent => Version is { IsLatest: true, IsDeleteMarker: false };

    public string Marker => IsDeleteMarker ? "✕" : IsCurrent ? "●" : "○";

    public string ModifiedDisplay =>
        Version.LastModified.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public string SizeDisplay => IsDeleteMarker ? Strings.VersionDeleted : BrowserEntryViewModel.FormatSize(Version.Size);

    public string StateDisplay => IsCurrent ? Strings.VersionCurrent : IsDeleteMarker && IsLatest ? Strings.VersionDeletedNow : "";

    /// <summary>
    /// Ids of up to 16 characters show whole. Longer ones are cut to their first 16 characters plus
    /// an ellipsis.
    /// </summary>
    public string VersionIdDisplay => Version.VersionId.Length <= 16
        ? Version.VersionId
        : Version.VersionId[..16] + "…";
}
