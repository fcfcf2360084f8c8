using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ReactiveUI.Binding;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Modules.Sync.Infrastructure.Local;
using S3BucketClient.Modules.Sync.Infrastructure.Persistence;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Modules.Sync.UI;
using S3BucketClient.Modules.Sync.UI.Tray;
using S3BucketClient.Modules.Sync.UI.ViewModels;
using S3BucketClient.Modules.Sync.UI.Views;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Sync;

/// <summary>
/// Sync jobs between a local folder and a connection: the job store, the engine and runner, the
/// scheduler that starts and stops with the app, the tray section, and the Sync page. Other modules
/// reach it through <see cref="ISyncJobLauncher"/> and <see cref="ISyncRunMonitor"/>.
/// </summary>
public sealed class SyncModule : IModule
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection services)
    {
        services.TryAddSingleton(new SyncOptions());
        services.TryAddSingleton(TimeProvider.System);

        services.AddSingleton<ISyncJobRepository>(_ => new JsonSyncJobRepository(AppPaths.SyncJobsFilePath));
        services.AddSingleton<ISyncStateStore>(_ => new SqliteSyncStateStore(AppPaths.SyncDirectory));
        services.AddSingleton<ISyncHistoryStore>(_ => new JsonSyncHistoryStore(AppPaths.SyncDirectory));
        services.AddSingleton<IConflictStore>(_ => new JsonConflictStore(AppPaths.SyncDirectory));
        services.AddSingleton<ILocalFileTreeFactory, LocalFileTreeFactory>();
        services.AddSingleton<ILocalChangeWatcherFactory, FileSystemWatcherFactory>();
        services.AddSingleton<ISyncNotifier, UiSyncNotifier>();

        services.AddSingleton<SyncJobService>();
        services.AddSingleton<SyncEngine>();
        services.AddSingleton<SyncRunRegistry>();
        services.AddSingleton<SyncJobRunner>();
        services.AddSingleton<SyncStatusService>();
        services.AddSingleton<SyncScheduler>();
        services.AddSingleton<SyncWindowService>();

        // Forwards, so every role is played by the one singleton.
        services.AddSingleton<ISyncRunMonitor>(provider => provider.GetRequiredService<SyncRunRegistry>());
        services.AddSingleton<IStartupParticipant>(provider => provider.GetRequiredService<SyncScheduler>());
        services.AddSingleton<IShutdownParticipant>(provider => provider.GetRequiredService<SyncScheduler>());
        services.AddSingleton<ISyncWindows>(provider => provider.GetRequiredService<SyncWindowService>());
        services.AddSingleton<ISyncJobLauncher>(provider => provider.GetRequiredService<SyncWindowService>());
    }

    /// <inheritdoc />
    public void RegisterViews(IServiceCollection services)
    {
        services.AddTransient<SyncViewModel>();
        services.AddTransient<IViewFor<SyncViewModel>, SyncView>();
        services.AddSingleton<ITrayContributor, SyncTrayContributor>();
    }

    /// <inheritdoc />
    public IEnumerable<MenuEntry> GetMenuEntries() =>
    [
        new MenuEntry(Strings.MenuSync, "Icon.RefreshLine", typeof(SyncViewModel)),
    ];
}
