/*
 * Defines an immutable positional record with two boolean behavior flags; instances compare by
 * value.
 */
namespace S3BucketClient.Modules.Settings.Contracts;

public sealed record AppBehaviorSettings(
    bool IsAutoCheckForUpdates,
    bool IsCloseToTray);
