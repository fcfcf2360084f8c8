namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>
/// What a share link's bearer is allowed to do with the file.
/// </summary>
public enum ShareLinkKind
{
    /// <summary>Someone outside reads this one file, until the link's expiry.</summary>
    Download,
    /// <summary>Someone outside writes this one file, until the link's expiry.</summary>
    Upload
}
