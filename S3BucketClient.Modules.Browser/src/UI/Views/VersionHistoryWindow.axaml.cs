/*
 * Binds a version-history view model to this window: it closes on the view model's first close
 * request, answers download-path requests with a save-file picker, starts loading once opened, and
 * disposes these subscriptions on close.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>
/// Window that displays the version history of an S3 object.
/// </summary>
public partial class VersionHistoryWindow : ReactiveWindow<VersionHistoryViewModel>
{
    /// <summary>
    /// Holds the subscriptions made in the view-model constructor so the Closed handler can dispose
    /// them together.
    /// </summary>
    private readonly List<IDisposable> _handlers = [];

    public VersionHistoryWindow()
    {
        InitializeComponent();
    }

    public VersionHistoryWindow(VersionHistoryViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        // Take(1) acts only on the first close request, whose value becomes the window's dialog
        // result.
        _handlers.Add(viewModel.CloseRequested.Take(1).Subscribe(changed => Close(changed)));

        _handlers.Add(viewModel.PickDownloadPath.RegisterHandler(async interaction =>
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = interaction.Input,
                ShowOverwritePrompt = true,
            });

            // Outputs null when the picker is cancelled or the chosen file has no local path.
            interaction.SetOutput(file?.TryGetLocalPath());
        }));

        // Loading starts only after the window is shown; the returned subscription is not kept.
        Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
        Closed += (_, _) =>
        {
            foreach (var h in _handlers)
            {
                h.Dispose();
            }
        };
    }
}
