/*
 * Application settings entity, whose defaults turn on update checks and close-to-tray, with an
 * empty language.
 */
namespace S3BucketClient.Modules.Settings.Domain.Entity;

public class AppSettings
{
    public bool IsAutoCheckForUpdates { get; set; } = true;

    public string Language { get; set; } = string.Empty;

    public bool IsCloseToTray { get; set; } = true;
}
