/*
 * Names the sync directions: one-way copy or mirror either way, or two-way.
 */
namespace S3BucketClient.Modules.Sync.Domain.Entities;

public enum SyncMode
{
    CopyLocalToRemote,
    MirrorLocalToRemote,
    CopyRemoteToLocal,
    MirrorRemoteToLocal,
    TwoWay
}
