/*
 * Connects the settings screen to storage. Loading returns the repository's stored settings as
 * they are, and saving turns a draft into a new settings entity that is handed to the repository.
 */
using S3BucketClient.Modules.Settings.Application.DTO;
using S3BucketClient.Modules.Settings.Domain.Entity;
using S3BucketClient.Modules.Settings.Domain.Repository;
using System.Threading;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.Settings.Application.Interactors;

public class SettingsInteractor
{
    private readonly IAppSettingsRepository _appSettingsRepository;

    public SettingsInteractor(IAppSettingsRepository appSettingsRepository)
    {
        _appSettingsRepository = appSettingsRepository;
    }

    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken)
    {
        return _appSettingsRepository.GetAsync(cancellationToken);
    }

    public async Task SaveAsync(AppSettingsDraft appSettingsDraft, CancellationToken cancellationToken)
    {
        // Only the three draft fields are copied into a new entity on each save, so neither the
        // caller's draft nor a previously loaded settings object is changed here.
        var appSettings = new AppSettings
        {
            IsAutoCheckForUpdates = appSettingsDraft.IsAutoCheckForUpdates,
            Language = appSettingsDraft.Language,
            IsCloseToTray = appSettingsDraft.IsCloseToTray
        };

        await _appSettingsRepository.SaveAsync(appSettings, cancellationToken);
    }
}
