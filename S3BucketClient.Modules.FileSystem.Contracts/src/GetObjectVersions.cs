using System.Collections.Generic;

namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>
/// The position a <c>GetObjectVersions</c> page stopped at, for fetching the one after it. A
/// page boundary can fall in the middle of one key's history, so the marker is a compound —
/// both fields are needed.
/// </summary>
public sealed record VersionPageToken(string KeyMarker, string VersionIdMarker);

/// <summary>
/// One page of an object's version history, newest first. <see cref="NextToken"/> is
/// <see langword="null"/> on the last page.
/// </summary>
public sealed record ObjectVersionPage(
    IReadOnlyList<ObjectVersion> Versions,
    VersionPageToken? NextToken);

/// <summary>
/// The state of a bucket's versioning, as an application needs it.
/// </summary>
/// <param name="Status">Whether history is being kept at all.</param>
/// <param name="NoncurrentVersionExpirationDays">
/// How long old versions are allowed to live before the bucket drops them on its own, or
/// <see langword="null"/> when nothing ever expires. This is cleanup the bucket performs itself
/// — not a snapshot — so it decides how long a <i>restore</i> has to reach back.
/// </param>
public sealed record BucketVersioning(
    BucketVersioningStatus Status,
    int? NoncurrentVersionExpirationDays)
{
    /// <summary>
    /// History exists only once versioning has been switched on — <see cref="BucketVersioningStatus.Suspended"/>
    /// freezes it rather than deleting what is already there.
    /// </summary>
    public bool HasHistory => Status != BucketVersioningStatus.Unversioned;
}

/// <summary>
/// Signals that a value withheld from the log is given here instead. Deliberately named for the
/// value it stands in for, so a call site reads as "log this text," while still being something a
/// logger recognises as an exception and never considers rendering.
/// </summary>
public sealed class PrivateLogValue : System.Exception
{
    /// <summary>
    /// The exact text shown in the log in place of the withheld value.
    /// </summary>
    public const string Text = "[private]";

    /// <summary>
    /// Creates a log stand-in for a value of the named <see cref="System.Type"/>.
    /// </summary>
    public PrivateLogValue(string exceptionType) : base(exceptionType)
    {
    }
}
