/*
 * Opens the sync module's modal windows (job editor, preview, history, conflicts, remote folder
 * picker) on the Avalonia UI thread. Each public method builds a view model from services resolved
 * at call time, wraps it in its window and hands it to ShowAsync. ShowAsync picks an owner and
 * returns a task that completes when the window closes. The editor receives this service itself,
 * so windows it opens, such as the folder picker, pass through the same owner logic.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Evnolix.Licensing;
using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Modules.Sync.UI.ViewModels;
using S3BucketClient.Modules.Sync.UI.Views;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Sync.UI;

public sealed class SyncWindowService : ISyncWindows, ISyncJobLauncher
{
    /// <summary>
    /// Services come from this provider on every call, not at construction; GetRequiredService
    /// throws if one is not registered.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly MainWindowAccessor _windowAccessor;

    public SyncWindowService(IServiceProvider services, MainWindowAccessor windowAccessor)
    {
        _services = services;
        _windowAccessor = windowAccessor;
    }

    /// <summary>
    /// A new editor starts with no job, and the seed's connection id is passed as text. The
    /// cancellation token is not used here.
    /// </summary>
    public Task OpenEditorAsync(SyncJobSeed seed, CancellationToken cancellationToken) =>
        ShowEditorAsync(null, seed.ConnectionId.ToString(), seed.RemotePath);

    public Task<bool> ShowEditorAsync(SyncJob? job, string? connectionId, string? remotePath) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var viewModel = new SyncJobEditorViewModel(
                job,
                connectionId,
                remotePath,
                _services.GetRequiredService<SyncJobService>(),
                _services.GetRequiredService<IBucketConnectionCatalog>(),
                _services.GetRequiredService<IBucketFileSystemFactory>(),
                _services.GetRequiredService<ILocalFileTreeFactory>(),
                _services.GetRequiredService<ILicenseEntitlements<S3BucketClient.Modules.Licensing.Contracts.LicenseFeatures>>(),
                this);
            var window = new SyncJobEditorWindow(viewModel);
            return ShowAsync<bool>(window);
        });

    public Task ShowPreviewAsync(SyncJob job) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var viewModel = new SyncPreviewViewModel(
                job,
                _services.GetRequiredService<SyncEngine>(),
                _services.GetRequiredService<SyncJobRunner>());
            var window = new SyncPreviewWindow(viewModel);
            // The bool the preview window returns is discarded by the non-generic Task this method
            // exposes.
            return ShowAsync<bool>(window);
        });

    public Task ShowHistoryAsync(SyncJob job) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var viewModel = new SyncHistoryViewModel(job, _services.GetRequiredService<ISyncHistoryStore>());
            var window = new SyncHistoryWindow(viewModel);
            // The history window returns no result; object? only satisfies the generic ShowAsync.
            return ShowAsync<object?>(window);
        });

    public Task ShowConflictsAsync(SyncJob job) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var viewModel = new SyncConflictsViewModel(
                job,
                _services.GetRequiredService<IConflictStore>(),
                _services.GetRequiredService<SyncEngine>(),
                _services.GetRequiredService<DialogService>());
            var window = new SyncConflictsWindow(viewModel);
            return ShowAsync<object?>(window);
        });

    public Task<string?> PickRemoteFolderAsync(BucketConnectionSummary connection, string? startPath) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var viewModel = new RemoteFolderPickerViewModel(
                _services.GetRequiredService<IBucketFileSystemFactory>(),
                connection.Id,
                connection.Name,
                startPath,
                _services.GetRequiredService<DialogService>());
            var window = new RemoteFolderPickerWindow(viewModel);
            // Resolves to the window's dialog result, expected to be the chosen remote path, or
            // null when none comes back.
            return ShowAsync<string?>(window);
        });

    /// <summary>
    /// A window is modal over the main window when that exists and is visible, else over the
    /// newest visible window (the editor, for its folder picker). With no visible window at all it
    /// is shown on its own.
    /// </summary>
    private async Task<T?> ShowAsync<T>(Window window)
    {
        var owner = _windowAccessor.Current;
        if (owner is null || !owner.IsVisible)
        {
            owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.LastOrDefault(w => w.IsVisible);
        }
        // Checked again because the fallback lookup can still yield null.
        if (owner is not null && owner.IsVisible)
        {
            return await window.ShowDialog<T?>(owner);
        }

        // No owner available: show non-modally and wait for the close event so awaiters never hang.
        var closed = new TaskCompletionSource<T?>();
        // This path never sees the window's own result: on close the awaiter gets default(T), so
        // false for the editor and null for the folder picker.
        window.Closed += (_, _) => closed.TrySetResult(default);
        window.Show();
        return await closed.Task;
    }
}
