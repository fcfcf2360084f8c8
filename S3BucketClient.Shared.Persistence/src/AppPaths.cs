namespace S3BucketClient.Shared.Persistence;

public static class AppPaths
{
    private const string AppFolderName = "S3BucketClient";

    /// <summary>
    /// Computed once when the type initializes, so environment changes after first access are
    /// ignored. Every path below hangs off this value.
    /// </summary>
    public static string AppDataDirectory { get; } = ResolveAppDataDirectory();

    /// <summary>
    /// Each path is recombined on every access, but always under the one cached base.
    /// </summary>
    public static string ConnectionsFilePath => Path.Combine(AppDataDirectory, "connections.json");
    public static string SettingsFilePath => Path.Combine(AppDataDirectory, "settings.json");
    public static string LicenseFilePath => Path.Combine(AppDataDirectory, "license.json");
    public static string CacheDirectory => Path.Combine(AppDataDirectory, "cache");
    public static string LogsDirectory => Path.Combine(AppDataDirectory, "logs");
    public static string SecretsDirectory => Path.Combine(AppDataDirectory, "secrets");
    public static string ShareLinkHistoryFilePath => Path.Combine(AppDataDirectory, "share-links.json");
    public static string AutoMountsFilePath => Path.Combine(AppDataDirectory, "auto-mounts.json");
    public static string KnownServersFilePath => Path.Combine(AppDataDirectory, "known-servers.json");
    public static string SyncDirectory => Path.Combine(AppDataDirectory, "sync");
    public static string SyncJobsFilePath => Path.Combine(AppDataDirectory, "sync-jobs.json");

    public static void EnsureDirectoriesExist()
    {
        // CreateDirectory does nothing for folders that already exist, so repeat calls are
        // harmless.
        Directory.CreateDirectory(AppDataDirectory);
        Directory.CreateDirectory(CacheDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(SecretsDirectory);
    }

    /// <summary>
    /// Resolve the per-user app data directory. Three overrides, in order of
    /// precedence:
    ///
    /// <list type="number">
    /// <item><description>
    /// <c>S3BC_DATA_DIR</c> environment variable — redirects this process at
    /// another data directory. Set before the first property access on this
    /// class; the resolved path is cached on first read.
    /// </description></item>
    /// <item><description>
    /// macOS — <c>~/Library/Application Support/S3BucketClient/</c>. Resolved
    /// explicitly because .NET's
    /// <c>Environment.SpecialFolder.ApplicationData</c> on macOS returns
    /// <c>~/.config</c> (the XDG data dir).
    /// </description></item>
    /// <item><description>
    /// Anywhere else — defers to
    /// <c>Environment.SpecialFolder.ApplicationData</c>, which is the right
    /// platform answer on Windows and Linux.
    /// </description></item>
    /// </list>
    /// </summary>
    private static string ResolveAppDataDirectory()
    {
        var overrideDir = Environment.GetEnvironmentVariable("S3BC_DATA_DIR");
        if (!string.IsNullOrEmpty(overrideDir))
        {
            // A relative override is resolved against the working directory at first access.
            return Path.GetFullPath(overrideDir);
        }

        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", AppFolderName);
        }

        // The Create option makes the base folder exist. The app subfolder is only created by
        // EnsureDirectoriesExist.
        return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create),
            AppFolderName);
    }
}
