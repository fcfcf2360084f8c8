namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>
/// A bucket's upload-history mode, in the spelling S3 uses. An
/// <c>Unversioned</c> bucket never turned it on; <c>Suspended</c> once had it.
/// </summary>
public enum BucketVersioningStatus
{
    /// <summary>
    /// As the zero value, this is what a default-initialized status reads as.
    /// </summary>
    Unversioned,
    Enabled,
    Suspended
}
