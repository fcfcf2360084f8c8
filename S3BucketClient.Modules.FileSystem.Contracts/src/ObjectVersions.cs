namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>
/// Limits for how long an object-store backend keeps versions.
/// </summary>
public static class ObjectVersions
{
    /// <summary>Shortest allowed life for a version, in days.</summary>
    public const int MinimumExpirationDays = 1;
    /// <summary>Longest allowed life for a version, in days.</summary>
    public const int MaximumExpirationDays = 3650;
    /// <summary>What to suggest when setting up upload history for the first time.</summary>
    public const int SuggestedExpirationDays = 30;
}
