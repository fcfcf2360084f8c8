using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>
/// Presents the share-with-expiry dialog. Closes automatically once the view model signals
/// <see cref="ShareLinkViewModel.CloseRequested"/>; clipboard writes go through the clipboard
/// interaction the view model raises.
/// </summary>
public partial class ShareLinkWindow : ReactiveWindow<ShareLinkViewModel>
{
    private readonly IDisposable? _clipboardHandler;

    /// <summary>Initializes a designer-style instance without a bound view model.</summary>
    public ShareLinkWindow()
    {
        InitializeComponent();
    }

    /// <summary>Initializes a window bound to the supplied view model.</summary>
    /// <param name="viewModel">The dialog's view model.</param>
    public ShareLinkWindow(ShareLinkViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        // When the view model wants to copy a link, write it to the platform clipboard from
        // the view (view models don't touch platform services directly).
        _clipboardHandler = viewModel.CopyToClipboard.RegisterHandler(async interaction =>
        {
            var clipboard = Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(interaction.Input);
            }

            // Set the output even when no clipboard exists. A ReactiveUI handler that leaves it
            // unset makes the view model's Handle call fail as unhandled.
            interaction.SetOutput(default);
        });

        // Close once the view model requests it.
        viewModel.CloseRequested.Take(1).Subscribe(_ => Close());

        Opened += (_, _) =>
        {
            // ReactiveCommand.Execute() does nothing until subscribed, so the empty Subscribe is
            // what starts the history load.
            viewModel.LoadHistoryCommand.Execute().Subscribe();
        };

        // Unregister on close so a view model that outlives the window stops routing copies here.
        Closed += (_, _) => _clipboardHandler?.Dispose();
    }
}
