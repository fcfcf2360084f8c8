namespace S3BucketClient.Shared.Cryptography;

/// <summary>A failure of rclone crypt name, content or password decoding.</summary>
public sealed class RcloneCryptException : Exception
{
    public RcloneCryptException(RcloneCryptError error, string message)
        : base(message)
    {
        Error = error;
    }

    /// <summary>What failed.</summary>
    public RcloneCryptError Error { get; }
}
