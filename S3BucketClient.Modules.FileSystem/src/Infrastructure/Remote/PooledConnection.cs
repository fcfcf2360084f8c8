using System.Collections.Concurrent;
using System.Net.Http;
using Renci.SshNet.Common;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>
/// A rented connection wrapping the protocol client, with a flag that records whether it
/// broke while in use.
/// </summary>
/// <typeparam name="T">The protocol client type.</typeparam>
public sealed class PooledConnection<T>
{
    public PooledConnection(T connection)
    {
        Connection = connection;
    }

    public T Connection { get; }

    /// <summary>
    /// Only goes from false to true. Nothing here resets it, so once broken, the connection stays
    /// marked for good.
    /// </summary>
    public bool IsBroken { get; private set; }

    /// <summary>
    /// Marks the connection as broken.
    /// </summary>
    public void Invalidate() => IsBroken = true;
}
