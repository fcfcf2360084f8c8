/*
 * Turns a loaded configuration file into one immutable set of part-size, LTFS sync and
 * content-cache limits. FromConfiguration checks each numeric value against its allowed range. A
 * value outside the range is logged as an error and replaced by the matching value taken from
 * Default, and all megabyte counts are then converted to bytes in a single object initializer.
 * Extension lists go through parseExtensions, and the sync policy goes through the library's
 * normalizer, whose failure is logged rather than thrown. A missing configuration yields the
 * shared Default instance, so callers always get a complete object.
 */
using System.Linq;
using NLog;
using ZalreLor.Cache;
using ZalreLor.Library;

namespace ZalreLor.Setup;

/// <summary>
/// Durable tuning knobs resolved from <see cref="ConfigurationFile"/> with defaults. Out-of-
/// range values log an error and fall back to the default.
/// </summary>
public sealed record PerformanceSettings
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>Smallest allowed data-part size, in MiB.</summary>
    public const int MinPartSizeMB = 1;

    /// <summary>Largest allowed data-part size, in MiB.</summary>
    public const int MaxPartSizeMB = 16 * 1024;

    /// <summary>Size of each data part, in bytes.</summary>
    public long PartSizeBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>Whether scans run read-only.</summary>
    public bool ReadOnlyScan { get; init; } = true;

    /// <summary>The resolved LTFS sync policy, or <c>null</c> for the library default.</summary>
    public string? LtfsSyncType { get; init; }

    /// <summary>Byte ceiling of the metadata content cache.</summary>
    public long MetadataCacheBytes { get; init; } = 1024L * 1024 * 1024;

    /// <summary>Normalized extensions the metadata content cache holds.</summary>
    public IReadOnlySet<string> MetadataCacheExtensions { get; init; } = MetadataContentCache.DefaultExtensions;

    /// <summary>Whether the metadata cache settings are enabled.</summary>
    public bool MetadataCacheSettings { get; init; } = true;

    /// <summary>Largest file the metadata cache admits, in bytes; larger files bypass it.</summary>
    public long MetadataCacheMaxFileBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>Byte ceiling of the data content cache.</summary>
    public long DataCacheBytes { get; init; } = 2L * 1024 * 1024 * 1024 * 1024;

    /// <summary>Largest file the data cache admits, in bytes; larger files bypass it.</summary>
    public long DataCacheMaxFileBytes { get; init; } = 100L * 1024 * 1024 * 1024;

    /// <summary>Normalized extensions the data cache holds.</summary>
    public IReadOnlySet<string> DataCacheExtensions { get; init; } = MetadataContentCache.DefaultDataExtensions;

    /// <summary>Minimum free space (bytes) the content caches keep on disk.</summary>
    public long CacheMinFreeDiskBytes { get; init; } = 5L * 1024 * 1024 * 1024;

    /// <summary>The defaults used when no configuration file is present.</summary>
    public static PerformanceSettings Default { get; } = new();

    /// <summary>
    /// Resolves settings from the configuration file, falling back to <see cref="Default"/> for
    /// missing or malformed individual values.
    /// </summary>
    public static PerformanceSettings FromConfiguration(ConfigurationFile? configuration)
    {
        // Returning the shared Default is harmless because every property is init-only, so no
        // caller can change it.
        if (configuration is null)
            return Default;

        var partSizeMB = configuration.PartSizeMB;
        // Both bounds are inclusive, so 1 and 16384 pass. A value of 0 or 20000 logs an error and
        // becomes 256, which is 268435456 default bytes divided by 1048576.
        if (partSizeMB is < MinPartSizeMB or > MaxPartSizeMB)
        {
            Log.Error("Configuration: partSizeMB={Value} is outside {Min}–{Max}; using the default {Default} MB",
                partSizeMB, MinPartSizeMB, MaxPartSizeMB, Default.PartSizeBytes / (1024 * 1024));
            partSizeMB = (int)(Default.PartSizeBytes / (1024 * 1024));
        }

        // Stays null unless normalization succeeds, which leaves the library to choose its default
        // sync policy.
        string? ltfsSyncType = null;
        if (ZalreLor.Library.LtfsSyncType.TryNormalize(configuration.LtfsSyncType, out var syncType,
                out var syncError, out var syncWarning))
        {
            ltfsSyncType = syncType;
            // A value can normalize successfully and still carry a warning. The warning is logged
            // and the normalized value is kept.
            if (syncWarning is not null)
                Log.Warn("Configuration: {Warning}", syncWarning);
        }
        else
        {
            // An invalid value is logged, not propagated to the library as an exception.
            Log.Error("Configuration: {Error}; using the LTFS default sync policy", syncError);
        }

        var metadataCacheMB = configuration.MetadataCacheMB;
        // Only negative sizes are rejected here. Zero passes through and yields a zero-byte
        // ceiling.
        if (metadataCacheMB < 0)
        {
            Log.Error("Configuration: metadataCacheMB={Value} is negative; using the default 1024 MB",
                metadataCacheMB);
            metadataCacheMB = (int)(Default.MetadataCacheBytes / (1024 * 1024));
        }

        var metadataCacheMaxFileMB = configuration.MetadataCacheMaxFileMB;
        // Unlike the cache ceilings, the per-file limit must be at least 1 MB, so zero is replaced
        // by the 64 MB default.
        if (metadataCacheMaxFileMB is < 1 or > 1024)
        {
            Log.Error("Configuration: metadataCacheMaxFileMB={Value} is outside 1–1024; using the default 64 MB",
                metadataCacheMaxFileMB);
            metadataCacheMaxFileMB = (int)(Default.MetadataCacheMaxFileBytes / (1024 * 1024));
        }

        // When the configuration lists no extensions, these sets come back empty; they do not fall
        // back to the default sets.
        var metadataCacheExtensions = parseExtensions(configuration.MetadataCacheExtensions,
            "metadataCacheExtensions");
        var dataCacheExtensions = parseExtensions(configuration.DataCacheExtensions,
            "dataCacheExtensions");

        var dataCacheMB = configuration.DataCacheMB;
        if (dataCacheMB < 0)
        {
            Log.Error("Configuration: dataCacheMB={Value} is negative; using the default 2097152 MB",
                dataCacheMB);
            dataCacheMB = (int)(Default.DataCacheBytes / (1024 * 1024));
        }

        var dataCacheMaxFileMB = configuration.DataCacheMaxFileMB;
        // The upper bound of 1048576 MB equals 1 TiB, so the 102400 MB default (100 GiB) lies well
        // inside it.
        if (dataCacheMaxFileMB is < 1 or > 1_048_576)
        {
            Log.Error("Configuration: dataCacheMaxFileMB={Value} is outside 1–1048576; using the default 102400 MB",
                dataCacheMaxFileMB);
            dataCacheMaxFileMB = (int)(Default.DataCacheMaxFileBytes / (1024 * 1024));
        }

        var cacheMinFreeDiskMB = configuration.CacheMinFreeDiskMB;
        if (cacheMinFreeDiskMB < 0)
        {
            Log.Error("Configuration: cacheMinFreeDiskMB={Value} is negative; using the default 5120 MB",
                cacheMinFreeDiskMB);
            cacheMinFreeDiskMB = (int)(Default.CacheMinFreeDiskBytes / (1024 * 1024));
        }

        // Each megabyte count is widened to long before it is multiplied, because the product can
        // overflow int. For example, the largest allowed dataCacheMaxFileMB, 1048576, becomes
        // 1099511627776 bytes. ReadOnlyScan and MetadataCacheSettings are copied without any
        // check.
        return new PerformanceSettings
        {
            PartSizeBytes = partSizeMB * 1024L * 1024L,
            ReadOnlyScan = configuration.ReadOnlyScan,
            LtfsSyncType = ltfsSyncType,
            MetadataCacheBytes = (long)metadataCacheMB * 1024 * 1024,
            MetadataCacheExtensions = metadataCacheExtensions,
            MetadataCacheSettings = configuration.MetadataCacheSettings,
            MetadataCacheMaxFileBytes = (long)metadataCacheMaxFileMB * 1024 * 1024,
            DataCacheBytes = (long)dataCacheMB * 1024 * 1024,
            DataCacheMaxFileBytes = (long)dataCacheMaxFileMB * 1024 * 1024,
            DataCacheExtensions = dataCacheExtensions,
            CacheMinFreeDiskBytes = (long)cacheMinFreeDiskMB * 1024 * 1024
        };
    }

    /// <summary>
    /// Normalizes a configured extension list to an ordinal-ignore-case set; entries that are not
    /// three-character alphanumeric extensions are logged and ignored.
    /// </summary>
    private static HashSet<string> parseExtensions(string[]? values, string key)
    {
        // Entries such as 'bak' and 'BAK' collapse into one, and the ignore-case comparer keeps
        // lookups case-insensitive for callers.
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null array is treated as empty. Each entry is trimmed, stripped of leading dots and
        // lower-cased, so ' .BAK' becomes 'bak', while '.tar.gz' becomes 'tar.gz' and is rejected
        // for its length.
        foreach (var value in values ?? [])
        {
            var extension = value?.Trim().TrimStart('.').ToLowerInvariant();
            // The property pattern also rejects null entries, which the null-conditional call
            // above turns into a null extension.
            if (extension is { Length: 3 } && extension.All(char.IsAsciiLetterOrDigit))
                extensions.Add(extension);
            else
                Log.Error("Configuration: {Key} entry '{Value}' is not a BackupEngine extension; ignored", key, value);
        }

        return extensions;
    }
}
