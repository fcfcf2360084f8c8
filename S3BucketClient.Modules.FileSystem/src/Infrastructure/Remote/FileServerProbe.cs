/*
 * Pairs an item count with a read check result in one immutable record.
 */
using S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

internal sealed record FileServerProbe(int ItemCount, ReadCheck Read);
