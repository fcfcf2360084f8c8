using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Sync.Domain.Entities;

namespace S3BucketClient.Modules.Sync.UI;

/// <summary>
/// The sync module's windows. <see cref="ShowEditorAsync"/> returns whether the job was saved.
/// </summary>
public interface ISyncWindows
{
    /// <summary>
    /// Connection and remote path are given apart from the job, so act on the job only when this
    /// returns true.
    /// </summary>
    Task<bool> ShowEditorAsync(SyncJob? job, string? connectionId, string? remotePath);

    /// <summary>Shows the planned actions for the job.</summary>
    Task ShowPreviewAsync(SyncJob job);

    /// <summary>The job's recent runs.</summary>
    Task ShowHistoryAsync(SyncJob job);

    /// <summary>The job's open conflicts.</summary>
    Task ShowConflictsAsync(SyncJob job);

    /// <summary>Lets the user choose a folder on the given connection.</summary>
    Task<string?> PickRemoteFolderAsync(BucketConnectionSummary connection, string? startPath);
}
