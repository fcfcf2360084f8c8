using System;
using System.Threading;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>
/// Reads stored bytes by offset, beneath the cipher — the one operation an integrity test needs.
/// Positioned reads, so a probe never holds the whole bucket in memory.
/// </summary>
/// <param name="offset">Where in the stored content the read starts.</param>
/// <param name="buffer">Receives the bytes read.</param>
/// <param name="cancellationToken">Respects caller cancellation.</param>
/// <returns>The number of bytes read.</returns>
public delegate Task<int> CipherRangeReader(long offset, Memory<byte> buffer, CancellationToken cancellationToken);
