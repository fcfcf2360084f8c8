/*
 * Moves keyboard focus when the pane view model opens or closes its filter panel, and builds
 * breadcrumb controls in code. Each crumb is a horizontal panel holding a button and a "›"
 * separator. Both bind to the crumb's data context: Name, NavigateCommand and IsLast. Unsubscribe
 * turns any action into an IDisposable.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using ReactiveUI;
using ReactiveUI.Primitives;
using Avalonia.Input.Platform;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class FilePaneView : UserControl
{
    private void OnPanePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(FilePaneViewModel.IsFilterPanelOpen) || sender is not FilePaneViewModel pane) return;
        // Posting queues the focus change on the UI thread, so it runs there even if the property
        // change was raised on another thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (pane.IsFilterPanelOpen)
            {
                FilterBox.Focus();
                FilterBox.SelectAll();
            }
            else if (FilterBox.IsKeyboardFocusWithin || FilterPanel.IsKeyboardFocusWithin)
            {
                // Focus returns to the list only when it was inside the filter, so closing the
                // panel leaves focus elsewhere untouched.
                FileList.Focus();
            }
        });
    }

    private static Panel BuildCrumbsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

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
        // The resource observable keeps the brush in step if the resource value changes.
        separator.Bind(TextBlock.ForegroundProperty, separator.GetResourceObservable("TextSubtleBrush"));
        // The "!" negates IsLast, so the last crumb shows no trailing separator.
        separator.Bind(Visual.IsVisibleProperty, new Binding("!IsLast"));

        return crumb;
    }

    private sealed class Unsubscribe(Action action) : System.IDisposable
    {
        /// <summary>
        /// Runs the wrapped action on every Dispose call.
        /// </summary>
        public void Dispose() => action();
    }
}
