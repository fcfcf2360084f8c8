/*
 * Immutable record carrying the user's edited settings toward saving.
 */
namespace S3BucketClient.Modules.Settings.Application.DTO;

public record AppSettingsDraft(bool IsAutoCheckForUpdates, string Language, bool IsCloseToTray);
