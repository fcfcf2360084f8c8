/*
 * Answers the view model's file-pick interaction with the platform's single-file open dialog. On
 * each data context change it drops the previous handler and registers a new one only for a
 * ConnectionImportViewModel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Modules.Connections.UI.ViewModels;
using ReactiveUI.Avalonia;

namespace S3BucketClient.Modules.Connections.UI.Views;

public partial class ConnectionImportView : ReactiveUserControl<ConnectionImportViewModel>
{
    private IDisposable _pickFileHandler;
    public ConnectionImportView()
    {
        InitializeComponent(loadXaml: true);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Release the handler bound to the previous view model before binding anew; a null or
        // other context leaves none.
        _pickFileHandler?.Dispose();
        _pickFileHandler = null;
        if (DataContext is not ConnectionImportViewModel viewModel)
        {
            return;
        }

        _pickFileHandler = viewModel.PickFile.RegisterHandler(async interaction =>
        {
            string? path = null;
            var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
            // With no top level, or a provider that cannot open files, the output stays null.
            if (storageProvider is { CanOpen: true })
            {
                var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Strings.ChooseFileTitle,
                    AllowMultiple = false,
                    FileTypeFilter =
                    [
                        new FilePickerFileType(Strings.ConnectionFiles)
                        {
                            Patterns = ["credentials", "config", "*.conf", "*.duck", "*.xml", "*.ini", "*.txt"],
                        },
                        FilePickerFileTypes.All,
                    ],
                });
                // A cancelled dialog yields no files, and a non-local file yields no path; both
                // give null.
                path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            }

            interaction.SetOutput(path);
        });
    }
}
