using System.Globalization;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>Number formatting shared by the sync windows.</summary>
public static class SyncFormat
{
    private static readonly string[] SizeUnits = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// Divides by 1024 until the value drops below 1024, stopping at TB, with one decimal below 10:
    /// 1536 gives "1.5 KB", 15360 gives "15 KB".
    /// </summary>
    public static string Size(long bytes)
    {
        var value = (double)bytes;
        var unitIndex = 0;
        while (value >= 1024d && unitIndex < SizeUnits.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        return unitIndex == 0
            ? $"{bytes} B"
            : $"{value.ToString(value < 10d ? "0.0" : "0", CultureInfo.InvariantCulture)} {SizeUnits[unitIndex]}";
    }
}
