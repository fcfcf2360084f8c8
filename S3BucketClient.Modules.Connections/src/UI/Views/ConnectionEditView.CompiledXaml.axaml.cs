/*
 * Builds the control trees for a connection-edit view directly in code. Each Build method ignores
 * its service provider and returns a new control whose bindings resolve against the data context
 * the host assigns. Build_2 lays out a status row: a 22-pixel icon column holding four status
 * icons, each shown by its own boolean, beside wrapping text made of a state and a message.
 * Build_3 to Build_5 return text bound to provider and remote labels. Icon shapes come from
 * application resources through FindGeometry.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Connections.UI.ViewModels;

namespace S3BucketClient.Modules.Connections.UI.Views;

public partial class ConnectionEditView : ReactiveUserControl<ConnectionEditViewModel>
{
    private partial class XamlClosure_1
    {
        public static object Build_2(IServiceProvider serviceProvider)
        {
            // The fixed first column keeps icons aligned from row to row, and the star column
            // gives the text the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(22, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star)
                },
                Margin = new Thickness(0, 3, 0, 3)
            };

            // A Panel stacks its children in the same spot, so which of IsPassed, IsWarning,
            // IsFailed or IsSkipped is true decides the icon shown. If several are true, the icons
            // overlap.
            var icons = new Panel
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0)
            };
            icons.Children.Add(CreateStatusIcon("passed", "Icon.CheckLine", "IsPassed"));
            icons.Children.Add(CreateStatusIcon("warning", "Icon.ErrorWarningLine", "IsWarning"));
            icons.Children.Add(CreateStatusIcon("failed", "Icon.CloseLine", "IsFailed"));
            icons.Children.Add(CreateStatusIcon("skipped", "Icon.ArrowRightLine", "IsSkipped"));
            grid.Children.Add(icons);

            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            // Without this the text would stay in column 0 and cover the icons.
            Grid.SetColumn(text, 1);

            var state = new Run();
            state.Bind(Run.TextProperty, new Binding("State"));
            text.Inlines!.Add(state);
            text.Inlines.Add(" ");

            var message = new Run();
            message.Bind(Run.TextProperty, new Binding("Message"));
            // The brush is followed as an observable, so replacing TextSubtleBrush later restyles
            // the message.
            message.Bind(TextElement.ForegroundProperty, message.GetResourceObservable("TextSubtleBrush"));
            text.Inlines.Add(message);

            grid.Children.Add(text);
            return grid;
        }

        public static object Build_3(IServiceProvider serviceProvider)
        {
            var panel = new Panel();

            var header = new TextBlock();
            header.Classes.Add("providerHeader");
            header.Bind(TextBlock.TextProperty, new Binding("ProviderLabel"));
            // Header and plain label show the same ProviderLabel. HasProviderLabel and
            // HasProviderSummary pick which one is visible.
            header.Bind(Visual.IsVisibleProperty, new Binding("HasProviderLabel"));
            panel.Children.Add(header);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("ProviderLabel"));
            label.Bind(Visual.IsVisibleProperty, new Binding("HasProviderSummary"));
            panel.Children.Add(label);

            return panel;
        }

        public static object Build_4(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("RemoteKindLabel"));
            return text;
        }

        public static object Build_5(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("RemoteConfigSummary"));
            return text;
        }

        private static PathIcon CreateStatusIcon(string statusClass, string iconKey, string visibilityPath)
        {
            var icon = new PathIcon
            {
                Data = FindGeometry(iconKey)
            };
            // The shared "status" class plus the per-status class let styles target every icon or
            // just one state.
            icon.Classes.Add("status");
            icon.Classes.Add(statusClass);
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return icon;
        }

        /// <summary>
        /// Looked up once, when the icon is built. Gives null if there is no current application,
        /// the key is missing or the resource is not a Geometry, leaving the icon without a shape.
        /// </summary>
        private static Geometry? FindGeometry(string key) =>
            Application.Current is { } application && application.TryFindResource(key, out var value)
                ? value as Geometry
                : null;
    }
}
