namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote.WebDav;

/// <summary>
/// Raised when a WebDAV server rejects the configured credentials.
/// </summary>
public sealed class WebDavAuthenticationException : Exception
{
    /// <summary>
    /// Initializes the exception.
    /// </summary>
    public WebDavAuthenticationException(string message) : base(message)
    {
    }
}
