namespace S3BucketClient.Modules.Sync.Application.DTO;

/// <summary>
/// A refusal to run.
/// </summary>
public enum SyncFailure
{
    LocalRootMissing,
    RemoteRootMissing,
    SideEmpty,
    RemoteReadOnly,
    LicenseRequired,
    AlreadyRunning,
    /// <summary>
    /// Covers refusals not named above.
    /// </summary>
    Other
}
