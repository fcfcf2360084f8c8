/*
 * Editor window for a sync job: it binds the view model, answers its local-folder request with a
 * single-folder picker, closes with the value sent on CloseRequested, and runs LoadCommand once
 * the window opens.
 */
using System;
using Avalonia.Platform.Storage;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Modules.Sync.UI.ViewModels;
using ReactiveUI.Avalonia;

namespace S3BucketClient.Modules.Sync.UI.Views;

public partial class SyncJobEditorWindow : ReactiveWindow<SyncJobEditorViewModel>
{
    /// <summary>
    /// Kept so the picker handler can be unregistered when the window closes.
    /// </summary>
    private IDisposable? _pickerHandler;

    public SyncJobEditorWindow()
    {
        InitializeComponent();
    }

    public SyncJobEditorWindow(SyncJobEditorViewModel viewModel) : this()
    {
        DataContext = viewModel;

        _pickerHandler = viewModel.PickLocalFolder.RegisterHandler(async interaction =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Strings.LocalFolder,
                AllowMultiple = false
            });
            // A cancelled picker (no folders) or a folder without a local path yields null.
            interaction.SetOutput(folders.Count > 0 ? folders[0].TryGetLocalPath() : null);
        });

        // Take(1) means only the first close request is acted on.
        viewModel.CloseRequested.Take(1).Subscribe(saved =>
        {
            Close(saved);
        });

        Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
        Closed += (_, _) => _pickerHandler?.Dispose();
    }
}
