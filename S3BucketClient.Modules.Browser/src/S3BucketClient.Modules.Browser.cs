/*
 * Wires the browser module into the host's dependency injection container and menu, registering
 * its application services, its view model and view, and one navigation entry. The view model is
 * registered once and exposed a second time as a shutdown participant, so both registrations
 * resolve to the same object.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using S3BucketClient.Modules.Browser.Application.Interactors;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using S3BucketClient.Modules.Browser.UI.Views;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser;

/// <summary>
/// Provides the browser module.
/// </summary>
public sealed class BrowserModule : IModule
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<FileTransferInteractor>();
        services.AddSingleton<RemoteFileSystemPool>();
        // A factory is used because the constructor needs the history file path and the system
        // clock, which the container cannot supply by type alone.
        services.AddSingleton<ShareLinkHistory>(_ =>
            new ShareLinkHistory(AppPaths.ShareLinkHistoryFilePath, TimeProvider.System));
    }

    /// <inheritdoc />
    public void RegisterViews(IServiceCollection services)
    {
        services.AddSingleton<BrowserViewModel>();
        // Forwarding to the BrowserViewModel registration avoids creating a second view model
        // instance only for shutdown handling.
        services.AddSingleton<IShutdownParticipant>(serviceProvider =>
            serviceProvider.GetRequiredService<BrowserViewModel>());
        // Transient, so each resolution creates a new view, and all of them bind to the one
        // singleton view model.
        services.AddTransient<IViewFor<BrowserViewModel>, BrowserView>();
    }

    /// <inheritdoc />
    public IEnumerable<MenuEntry> GetMenuEntries()
    {
        // The menu entry pairs a localized label and an icon key with the view model type.
        yield return new MenuEntry(
            Strings.MenuBrowse,
            "Icon.Folder3Line",
            typeof(BrowserViewModel));
    }
}
