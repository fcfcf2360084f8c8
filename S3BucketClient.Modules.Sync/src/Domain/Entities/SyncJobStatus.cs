/*
 * Lists the states a sync job can report, including while running.
 */
namespace S3BucketClient.Modules.Sync.Domain.Entities;

public enum SyncJobStatus
{
    NeverRun,
    Synced,
    Running,
    Failed,
    AwaitingApproval,
    Conflicts,
    Paused
}
