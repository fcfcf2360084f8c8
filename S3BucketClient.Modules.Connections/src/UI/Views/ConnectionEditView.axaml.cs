/*
 * Code-behind for the connection editor that answers the view model's two file-picking
 * interactions with the platform storage dialogs. On activation it registers one handler to open a
 * private key and one to choose where an rclone export is saved, both disposed with the
 * activation. Each handler replies with a local path or null, so a cancelled dialog, a missing
 * storage provider and a non-local file look the same to the view model.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;

using ReactiveUI;
using ReactiveUI.Avalonia;

using S3BucketClient.Modules.Connections.UI.ViewModels;


namespace S3BucketClient.Modules.Connections.UI.Views;

public partial class ConnectionEditView : ReactiveUserControl<ConnectionEditViewModel>
{
    public ConnectionEditView()
    {
        InitializeComponent();
        // A ConnectionTestResultViewModel in the host is shown by a panel built in code, and both
        // template arguments are ignored.
        TestResultHost.ContentTemplate = new FuncDataTemplate<ConnectionTestResultViewModel>((_, _) => BuildTestResultPanel());

        this.WhenActivated(disposables =>
        {
            // Without a view model at activation, no handlers are registered.
            if (ViewModel is not { } vm)
            {
                return;
            }

            disposables.Add(vm.PickPrivateKey.RegisterHandler(async interaction =>
            {
                IStorageProvider? provider = TopLevel.GetTopLevel(this)?.StorageProvider;
                // With no top-level window, such as before the control is attached, the handler
                // answers null instead of opening a dialog.
                if (provider is null)
                {
                    interaction.SetOutput(null);
                    return;
                }

                IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = S3BucketClient.Modules.Connections.Resources.Strings.PickPrivateKeyTitle,
                    AllowMultiple = false,
                    SuggestedStartLocation = await provider.TryGetFolderFromPathAsync(DefaultKeyFolder(interaction.Input)),
                });

                // Only the first file counts, and an empty list from cancelling gives null.
                interaction.SetOutput(files.Count > 0 ? files[0].TryGetLocalPath() : null);
            }));

            disposables.Add(vm.PickRcloneExportPath.RegisterHandler(async interaction =>
            {
                IStorageProvider? provider = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (provider is null)
                {
                    interaction.SetOutput(null);
                    return;
                }

                IStorageFile? file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = S3BucketClient.Modules.Connections.Resources.Strings.RcloneExportTitle,
                    SuggestedFileName = interaction.Input,
                    DefaultExtension = "conf",
                });

                interaction.SetOutput(file?.TryGetLocalPath());
            }));
        });
    }

    // Start the key dialog beside the current key when there is one, else in the
    // conventional ~/.ssh, else the profile root; never fail over a bad starting point.
    private static string DefaultKeyFolder(string? current)
    {
        if (!string.IsNullOrWhiteSpace(current))
        {
            string? folder = Path.GetDirectoryName(current);
            // A bare name such as "id_rsa" gives an empty folder, which Directory.Exists rejects,
            // so it falls through to the home-based choice.
            if (folder is not null && Directory.Exists(folder))
            {
                return folder;
            }
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string ssh = Path.Combine(home, ".ssh");
        return Directory.Exists(ssh) ? ssh : home;
    }
}
