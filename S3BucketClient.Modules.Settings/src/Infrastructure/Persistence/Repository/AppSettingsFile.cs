/*
 * Shape of the settings JSON file: a schema version next to the settings object.
 */
using S3BucketClient.Modules.Settings.Domain.Entity;

namespace S3BucketClient.Modules.Settings.Infrastructure.Persistence.Repository;

public class AppSettingsFile
{
    public int SchemaVersion { get; set; } = 1;

    public AppSettings AppSettings { get; set; } = new AppSettings();
}
