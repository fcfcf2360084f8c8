namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote.WebDav;

/// <summary>
/// Raised when a WebDAV server does not provide an operation this client requires.
/// </summary>
public sealed class WebDavNotSupportedException : Exception
{
    /// <summary>
    /// Initializes the exception.
    /// </summary>
    public WebDavNotSupportedException(string message) : base(message)
    {
    }
}
