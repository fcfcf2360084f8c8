using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using S3BucketClient.Modules.Mounting.Application.Interactors;
using S3BucketClient.Modules.Mounting.Application.Services;
using S3BucketClient.Modules.Mounting.Domain.Repositories;
using S3BucketClient.Modules.Mounting.Infrastructure.Persistence;
using S3BucketClient.Modules.Mounting.Resources;
using S3BucketClient.Modules.Mounting.UI.Tray;
using S3BucketClient.Modules.Mounting.UI.ViewModels;
using S3BucketClient.Modules.Mounting.UI.Views;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Mounting;

/// <summary>
/// Mount abstraction layer: application interactors over an internal domain,
/// the active-mounts service that tracks mounted buckets across the session,
/// and the mounts list UI. Depends on the connections module to list buckets
/// and on filesystem for the per-bucket cache (each via contracts).
/// </summary>
public sealed class MountingModule : IModule
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<MountInteractor>();
        services.AddSingleton<ActiveMountsService>();
        // Forwards to the same ActiveMountsService instance, so shutdown cleanup acts on the
        // mounts tracked during the session; registering the type directly here would build a
        // second, empty instance.
        services.AddSingleton<IShutdownParticipant>(
            serviceProvider => serviceProvider.GetRequiredService<ActiveMountsService>());
        // Built by a factory because the repository takes the auto-mounts file path.
        services.AddSingleton<IAutoMountRepository>(_ => new JsonAutoMountRepository(AppPaths.AutoMountsFilePath));
        services.AddSingleton<AutoMountService>();
        // Same forwarding, so startup restores saved mounts through the one AutoMountService
        // singleton.
        services.AddSingleton<IStartupParticipant>(serviceProvider => serviceProvider.GetRequiredService<AutoMountService>());
    }

    /// <inheritdoc />
    public void RegisterViews(IServiceCollection services)
    {
        services.AddTransient<MountsViewModel>();
        services.AddSingleton<ITrayContributor, MountsTrayContributor>();
        services.AddTransient<IViewFor<MountsViewModel>, MountsView>();
    }

    /// <inheritdoc />
    public IEnumerable<MenuEntry> GetMenuEntries() =>
    [
        new MenuEntry(Strings.MenuMounts, "Icon.HardDriveLine", typeof(MountsViewModel)),
    ];
}
