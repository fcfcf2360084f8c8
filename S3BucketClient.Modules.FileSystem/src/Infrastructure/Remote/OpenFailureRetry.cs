namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>The wait before retrying a remote call whose connection failed: grows with each attempt, bounded.</summary>
public static class OpenFailureRetry
{
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan Maximum = TimeSpan.FromSeconds(5);

    /// <summary>500 ms after attempt 1, then doubling, never more than 5 s.</summary>
    public static TimeSpan Delay(int attempt)
    {
        var factor = Math.Pow(2, Math.Clamp(attempt - 1, 0, 10));
        var delay = Step * factor;
        return delay > Maximum ? Maximum : delay;
    }
}
