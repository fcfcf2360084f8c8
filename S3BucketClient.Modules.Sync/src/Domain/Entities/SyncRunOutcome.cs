namespace S3BucketClient.Modules.Sync.Domain.Entities;

/// <summary>
/// How a run ended.
/// </summary>
public enum SyncRunOutcome
{
    Success,
    SuccessWithWarnings,
    CompletedWithErrors,
    Failed,
    Cancelled,
    /// <summary>
    /// Named like the AwaitingApproval job status and the ApprovalNeeded notification.
    /// </summary>
    AwaitingApproval
}
