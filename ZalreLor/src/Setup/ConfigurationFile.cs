/*
 * Holds the driver settings deserialized from a JSON file, with each property bound to a fixed
 * JSON key and given a default used when that key is absent. LoadAsync is the only entry point
 * that reads the file.
 */
using NLog;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreLor.Setup;

public class ConfigurationFile
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    [JsonPropertyName("device")]
    public string DevicePath { get; set; } = string.Empty;
    
    [JsonPropertyName("database")]
    public string DatabasePath { get; set; } = string.Empty;
    
    [JsonPropertyName("cache")]
    public string CachePath { get; set; } = string.Empty;
    
    [JsonPropertyName("autoFormat")]
    public bool AutoFormat { get; set; }
    
    [JsonPropertyName("mount")]
    public string MountPath { get; set; } = "/mnt/tapes";
    
    /// <summary>
    /// 262144 bytes is 256 KiB.
    /// </summary>
    [JsonPropertyName("blockSize")]
    public int BlockSize { get; set; } = 262144;
    
    [JsonPropertyName("readOnlyScan")]
    public bool ReadOnlyScan { get; set; } = true;
    
    /// <summary>
    /// The default equals WriteStream.DefaultPartSizeMB, which is 256.
    /// </summary>
    [JsonPropertyName("partSizeMB")]
    public int PartSizeMB { get; set; } = 256;

    [JsonPropertyName("metadataCacheMB")]
    public int MetadataCacheMB { get; set; } = 1024;

    [JsonPropertyName("metadataCacheExtensions")]
    public string[] MetadataCacheExtensions { get; set; } = ["px4", "ix4", "fo4", "mo4"];

    [JsonPropertyName("metadataCacheSettings")]
    public bool MetadataCacheSettings { get; set; } = true;

    [JsonPropertyName("metadataCacheMaxFileMB")]
    public int MetadataCacheMaxFileMB { get; set; } = 64;
    
    [JsonPropertyName("dataCacheMB")]
    public int DataCacheMB { get; set; } = 1024 * 1024 * 2;

    [JsonPropertyName("dataCacheMaxFileMB")]
    public int DataCacheMaxFileMB { get; set; } = 1024 * 100;

    [JsonPropertyName("dataCacheExtensions")]
    public string[] DataCacheExtensions { get; set; } = ["db4"];

    [JsonPropertyName("cacheMinFreeDiskMB")]
    public int CacheMinFreeDiskMB { get; set; } = 5 * 1024;

    [JsonPropertyName("ejectBeforeUnload")]
    public bool EjectBeforeUnload { get; set; } = true;

    [JsonPropertyName("ltfsSyncType")]
    public string LtfsSyncType { get; set; }

    /// <summary>
    /// Defaults to an empty array, so a file without a "changers" key still yields a usable,
    /// non-null list.
    /// </summary>
    [JsonPropertyName("changers")]
    public ChangerConfiguration[] Changers { get; set; } = [];

    /// <summary>
    /// Returns null when the file does not exist. JSON that fails to parse, or that deserializes to
    /// null, is logged as an error and also returns null, so callers must handle null either way.
    /// </summary>
    public static async Task<ConfigurationFile?> LoadAsync(string path)
    {
        if (!File.Exists(path))
            return null;

        var json = await File.ReadAllTextAsync(path);
        try
        {
            return JsonSerializer.Deserialize<ConfigurationFile>(json) ?? throw new Exception("Unable to deserialize configuration file");
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed to read configuration file");
            return null;
        }
    }
}
