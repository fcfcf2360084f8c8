namespace S3BucketClient.Modules.FileSystem.Contracts;

using System;

/// <summary>
/// The optional capabilities of the mounted file system.
/// </summary>
[Flags]
public enum FileSystemFeatures
{
    /// <summary>
    /// Zero means no optional feature. HasFlag(None) is always true, so test a single feature with
    /// (features &amp; flag) != 0. ObjectStorage leaves out Encrypted.
    /// </summary>
    None = 0,
    /// <summary>Upload history and point-in-time download.</summary>
    Versions = 1 << 0,
    /// <summary>Time-limited links for people without credentials.</summary>
    ShareLinks = 1 << 1,
    /// <summary>Per-file rights for other accounts.</summary>
    AccessControl = 1 << 2,
    /// <summary>Editable per-file key/value metadata.</summary>
    EditableMetadata = 1 << 3,
    /// <summary>View or download the mount as it was at a past moment.</summary>
    PointInTime = 1 << 4,
    /// <summary>
    /// Files are sealed with this application's own encryption and opened by it: the
    /// backend holds something it cannot read without the connection's password.
    /// </summary>
    Encrypted = 1 << 5,
    /// <summary>Default for any object storage: versions, links, access control, metadata, and point-in-time.</summary>
    ObjectStorage = Versions | ShareLinks | AccessControl | EditableMetadata | PointInTime
}
