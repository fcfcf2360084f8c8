namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

/// <summary>
/// One planned operation.
/// </summary>
public enum SyncActionKind
{
    Upload,
    Download,
    DeleteLocal,
    DeleteRemote,
    CreateLocalDirectory,
    CreateRemoteDirectory,
    /// <summary>
    /// This is planned like the other actions but does not itself copy or delete anything.
    /// </summary>
    Conflict
}
