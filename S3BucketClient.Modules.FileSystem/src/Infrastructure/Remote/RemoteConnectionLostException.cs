/*
 * An IOException the error classifier reports as a lost connection, wrapping its cause.
 */
namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

public sealed class RemoteConnectionLostException : IOException
{
    public RemoteConnectionLostException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
