/*
 * Declares an asynchronous contract, cancellable by token, that supplies an AppBehaviorSettings
 * record.
 */
namespace S3BucketClient.Modules.Settings.Contracts;

public interface IAppBehaviorSettingsProvider
{
    Task<AppBehaviorSettings> GetAsync(CancellationToken cancellationToken);
}
