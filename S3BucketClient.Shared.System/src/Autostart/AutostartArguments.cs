namespace S3BucketClient.Shared.System.Autostart;

/// <summary>The command-line flag the autostart entry passes, so a start at login stays in the tray.</summary>
public static class AutostartArguments
{
    public const string StartInTray = "--start-in-tray";

    public static bool IsStartInTray(string[] args) => args.Contains(StartInTray, StringComparer.Ordinal);
}
