using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>
/// The two things an integrity test needs that <see cref="CipherRangeReader"/> cannot give it: the
/// names to probe, and a way to put back what was found wanting.
/// </summary>
/// <remarks>
/// Deliberately separate from the reader. A reader is read-only by abstraction; this target may also write.
/// </remarks>
public interface ICryptProbeTarget
{
    /// <summary>Lists the entries at the root of the stored area.</summary>
    /// <param name="cancellationToken">Respects caller cancellation.</param>
    Task<IReadOnlyList<CryptProbeEntry>> ListRootAsync(CancellationToken cancellationToken);

    /// <summary>Reads the whole stored content of an entry.</summary>
    /// <param name="rawName">The entry's stored name.</param>
    /// <param name="cancellationToken">Respects caller cancellation.</param>
    Task<byte[]> ReadAllAsync(string rawName, CancellationToken cancellationToken);

    /// <summary>Reads the first bytes of an entry's stored content.</summary>
    /// <param name="rawName">The entry's stored name.</param>
    /// <param name="length">How many bytes to read from the start.</param>
    /// <param name="cancellationToken">Respects caller cancellation.</param>
    Task<byte[]> ReadStartAsync(string rawName, int length, CancellationToken cancellationToken);

    /// <summary>Writes the stored content of an entry.</summary>
    /// <param name="rawName">The entry's stored name.</param>
    /// <param name="content">The bytes to store.</param>
    /// <param name="cancellationToken">Respects caller cancellation.</param>
    Task WriteAsync(string rawName, byte[] content, CancellationToken cancellationToken);
}
