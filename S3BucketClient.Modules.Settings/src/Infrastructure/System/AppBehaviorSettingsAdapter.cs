/*
 * Gives other modules only the update-check and close-to-tray choices from stored settings. It
 * reads the repository anew on each call and leaves the language setting out.
 */
using S3BucketClient.Modules.Settings.Contracts;
using S3BucketClient.Modules.Settings.Domain.Repository;
using System.Threading;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.Settings.Infrastructure.System;

public sealed class AppBehaviorSettingsAdapter : IAppBehaviorSettingsProvider
{
    private readonly IAppSettingsRepository _appSettingsRepository;

    public AppBehaviorSettingsAdapter(IAppSettingsRepository appSettingsRepository)
    {
        _appSettingsRepository = appSettingsRepository;
    }

    public async Task<AppBehaviorSettings> GetAsync(CancellationToken cancellationToken)
    {
        var settings = await _appSettingsRepository.GetAsync(cancellationToken);

        return new AppBehaviorSettings(settings.IsAutoCheckForUpdates, settings.IsCloseToTray);
    }
}
