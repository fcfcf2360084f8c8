namespace S3BucketClient.Modules.Sync.Application.DTO;

/// <summary>
/// A run failed. The exception carries the <see cref="SyncFailure"/> kind.
/// </summary>
public sealed class SyncException(SyncFailure failure, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// The failure kind, kept apart from the message text so it can be read without parsing.
    /// </summary>
    public SyncFailure Failure { get; } = failure;
}

/// <summary>
/// A single step was refused; that step is skipped.
/// </summary>
public sealed class SyncSkipException(string message) : Exception(message);
