using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Application.Interactors;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Repositories;
using S3BucketClient.Modules.Connections.Infrastructure.Import;
using S3BucketClient.Modules.Connections.Infrastructure.Persistence.Repositories;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Modules.Connections.UI.Dialogs;
using S3BucketClient.Modules.Connections.UI.ViewModels;
using S3BucketClient.Modules.Connections.UI.Views;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.Connections;

/// <summary>
/// Saved connections: the store (connections.json plus the secret store), the catalog other
/// modules read, importing from other tools, the trust and password prompts, and the connections
/// pages.
/// </summary>
public sealed class ConnectionsModule : IModule
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<IBucketConnectionRepository>(_ => new JsonBucketConnectionRepository(AppPaths.ConnectionsFilePath));
        services.AddSingleton<BucketConnectionsInteractor>();
        // The same interactor instance serves the other modules.
        services.AddSingleton<IBucketConnectionCatalog>(serviceProvider => serviceProvider.GetRequiredService<BucketConnectionsInteractor>());

        // Registration order is the order the sources are scanned and shown in.
        services.AddSingleton<IConnectionImportSource, AwsCliImportSource>();
        services.AddSingleton<IConnectionImportSource, RcloneImportSource>();
        services.AddSingleton<IConnectionImportSource, CyberduckImportSource>();
        services.AddSingleton<IConnectionImportSource, FileZillaImportSource>();
        services.AddSingleton(_ => ImportLocations.FromEnvironment());
        services.AddSingleton<ConnectionImportInteractor>();

        services.AddSingleton<IServerTrustPrompt, ServerTrustPrompt>();
        services.AddSingleton<IEncryptionPasswordPrompt, EncryptionPasswordPrompt>();
    }

    /// <inheritdoc />
    public void RegisterViews(IServiceCollection services)
    {
        services.AddTransient<ConnectionsViewModel>();
        services.AddTransient<IViewFor<ConnectionsViewModel>, ConnectionsView>();
        services.AddTransient<IViewFor<ConnectionEditViewModel>, ConnectionEditView>();
        services.AddTransient<IViewFor<ConnectionImportViewModel>, ConnectionImportView>();
    }

    /// <inheritdoc />
    public IEnumerable<MenuEntry> GetMenuEntries() =>
    [
        new MenuEntry(Strings.MenuConnections, "Icon.CloudLine", typeof(ConnectionsViewModel)),
    ];
}
