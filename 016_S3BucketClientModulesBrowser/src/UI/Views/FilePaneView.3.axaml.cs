using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.Primitives;
using Avalonia.Input.Platform;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class FilePaneView : UserControl
{
    private CompositeDisposable? _paneDisposables;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Drop every handler and the property subscription of the previous pane first. Otherwise
        // an old view model would keep opening dialogs and moving focus in this view.
        _paneDisposables?.Dispose();
        _paneDisposables = null;
        if (DataContext is FilePaneViewModel pane)
        {
            var disposables = new CompositeDisposable();
            _paneDisposables = disposables;

            void OnPaneChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName != nameof(FilePaneViewModel.IsFilterPanelOpen)) return;
                // Posting defers the focus change until after this notification, so the filter
                // panel's visibility has been applied before Focus is called.
                Dispatcher.UIThread.Post(() =>
                {
                    // Reads the current value rather than the one that raised the event, so if the
                    // panel toggles twice before this runs, the latest state wins.
                    if (pane.IsFilterPanelOpen)
                    {
                        FilterBox.Focus();
                        FilterBox.SelectAll();
                    }
                    else if (FilterBox.IsKeyboardFocusWithin || FilterPanel.IsKeyboardFocusWithin)
                    {
                        FileList.Focus();
                    }
                });
            }

            pane.PropertyChanged += OnPaneChanged;
            // Wraps the detach so it is released along with the interaction handlers.
            new Unsubscribe(action: () => pane.PropertyChanged -= OnPaneChanged).DisposeWith(disposables);

            pane.PreviewRequest.RegisterHandler(
                handler: async (interaction) =>
                {
                    if (TopLevel.GetTopLevel(visual: this) is Window window)
                        await new PreviewWindow(interaction.Input).ShowDialog(owner: window);
                    // Output is set on every path, including when the view has no owning Window,
                    // because ReactiveUI throws on an interaction that no handler answered.
                    interaction.SetOutput(default);
                })
                .DisposeWith(disposables);

            pane.PermissionsRequest.RegisterHandler(
                handler: async (interaction) =>
                {
                    // Stays false when there is no Window to own the dialog.
                    var result = false;
                    if (TopLevel.GetTopLevel(visual: this) is Window window)
                        result = await new PermissionsWindow(interaction.Input).ShowDialog<bool>(owner: window);
                    interaction.SetOutput(output: result);
                })
                .DisposeWith(disposables);

            pane.MetadataRequest.RegisterHandler(
                handler: async (interaction) =>
                {
                    var result = false;
                    if (TopLevel.GetTopLevel(visual: this) is Window window)
                        result = await new MetadataWindow(interaction.Input).ShowDialog<bool>(owner: window);
                    interaction.SetOutput(output: result);
                })
                .DisposeWith(disposables);

            pane.VersionHistoryRequest.RegisterHandler(
                handler: async (interaction) =>
                {
                    var result = false;
                    if (TopLevel.GetTopLevel(visual: this) is Window window)
                        result = await new VersionHistoryWindow(interaction.Input).ShowDialog<bool>(owner: window);
                    interaction.SetOutput(output: result);
                })
                .DisposeWith(disposables);

            pane.BucketSettingsRequest.RegisterHandler(
                handler: async (interaction) =>
                {
                    if (TopLevel.GetTopLevel(visual: this) is Window window)
                        await new BucketSettingsWindow(interaction.Input).ShowDialog(owner: window);
                    interaction.SetOutput(default);
                })
                .DisposeWith(disposables);

            pane.PointInTimeRequest.RegisterHandler(
                handler: async (interaction) =>
                {
                    // Stays null when there is no owner Window or the dialog closes without a
                    // value.
                    DateTimeOffset? result = null;
                    if (TopLevel.GetTopLevel(visual: this) is Window window)
                        result = await new PointInTimeWindow(interaction.Input).ShowDialog<DateTimeOffset?>(owner: window);
                    interaction.SetOutput(output: result);
                })
                .DisposeWith(disposables);

            pane.ShareLinkRequest.RegisterHandler(
                handler: async (interaction) =>
                {
                    if (TopLevel.GetTopLevel(visual: this) is Window window)
                        await new ShareLinkWindow(interaction.Input).ShowDialog(owner: window);
                    interaction.SetOutput(default);
                })
                .DisposeWith(disposables);

            pane.ClipboardRequest.RegisterHandler(
                handler: async (interaction) =>
                {
                    var clipboard = TopLevel.GetTopLevel(visual: this)?.Clipboard;
                    // With no clipboard, the text is dropped but the request still completes.
                    if (clipboard is not null)
                        await clipboard.SetTextAsync(interaction.Input);
                    interaction.SetOutput(default);
                })
                .DisposeWith(disposables);
        }
    }

    private static Panel BuildCrumbsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    /// <summary>
    /// Builds one breadcrumb. The crumb expects a DataContext that provides Name, NavigateCommand
    /// and IsLast.
    /// </summary>
    private static Control BuildCrumb()
    {
        var crumb = new StackPanel { Orientation = Orientation.Horizontal };

        var button = new Button();
        crumb.Children.Add(button);
        button.Classes.Add("ghost");
        button.Classes.Add("crumb");
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        button.Bind(Button.CommandProperty, new Binding("NavigateCommand"));

        var separator = new TextBlock();
        crumb.Children.Add(separator);
        separator.Classes.Add("mono");
        separator.Text = "›";
        separator.VerticalAlignment = VerticalAlignment.Center;
        separator.Margin = new Thickness(1, 0, 1, 0);
        // A resource observable re-applies the brush if the resource changes, such as on a theme
        // switch.
        separator.Bind(TextBlock.ForegroundProperty, separator.GetResourceObservable("TextSubtleBrush"));
        // Hides the separator on the last crumb, so the trail does not end with a separator.
        separator.Bind(Visual.IsVisibleProperty, new Binding("!IsLast"));

        return crumb;
    }

    /// <summary>
    /// Runs the given action each time it is disposed.
    /// </summary>
    private sealed class Unsubscribe(Action action) : System.IDisposable
    {
        public void Dispose() => action();
    }
}
