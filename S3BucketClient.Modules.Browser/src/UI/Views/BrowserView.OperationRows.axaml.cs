/*
 * Builds, entirely in code, the visual for one operation row: a padded, rounded border around a
 * nine-column grid whose cells bind by property name to whatever data context the row receives
 * (icon, title, source and destination, state flags, progress figures and a cancel command). Every
 * binding is a string path, so nothing is resolved at construction; values appear once Avalonia
 * assigns the row a DataContext. Resource lookups such as RadiusSm, AccentBrush and Icon.StopFill
 * are observables that resolve once the controls sit in a tree defining those keys. CreateMonoText
 * supplies the repeated "mono"-styled text cells.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class BrowserView : ReactiveUserControl<BrowserViewModel>
{
    /// <summary>
    /// Uses no instance state, so each call yields a fresh, independent row tree whose root is the
    /// returned Border.
    /// </summary>
    private static Control BuildOperationRow()
    {
        var border = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
        };
        // GetResourceObservable keeps the radius tied to the "RadiusSm" resource, so it resolves
        // after the border joins a tree and follows later changes to that resource.
        border.Bind(Border.CornerRadiusProperty, border.GetResourceObservable("RadiusSm"));
        // A transparent brush, unlike a null background, makes the whole padded area hit-testable
        // for pointer input in Avalonia.
        border.Background = new ImmutableSolidColorBrush(Colors.Transparent);

        var grid = new Grid();
        border.Child = grid;
        grid.Classes.Add("opColumns");
        // Only columns 1 and 2 are star-sized and share the leftover width equally; e.g. at 1000
        // px, fixed columns take 652, eight 10 px gaps take 80, leaving 268, so each star column
        // gets 134.
        var columnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(50, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(32, GridUnitType.Pixel)),
        };
        grid.ColumnDefinitions = columnDefinitions;
        grid.ColumnSpacing = 10;

        // Column 0: icon, title and subtitle
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        grid.Children.Add(header);
        Grid.SetColumn(header, 0);

        var icon = new PathIcon();
        header.Children.Add(icon);
        // The bound Icon value passes through IconConverters.FromResourceKey before it reaches the
        // path data.
        icon.Bind(PathIcon.DataProperty, new Binding("Icon") { Converter = IconConverters.FromResourceKey });
        icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("AccentBrush"));

        var titles = new StackPanel();
        header.Children.Add(titles);

        var title = new TextBlock();
        titles.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 13;
        title.FontWeight = FontWeight.Medium;

        // The subtitle shows the bound NumberDisplay value.
        var subtitle = CreateMonoText("NumberDisplay");
        titles.Children.Add(subtitle);
        subtitle.FontSize = 11;

        // Columns 1 and 2: source and destination
        var source = CreateMonoText("Source");
        grid.Children.Add(source);
        Grid.SetColumn(source, 1);
        // The tooltip repeats the same path so the full text stays readable when trimming cuts it
        // with an ellipsis.
        source.Bind(ToolTip.TipProperty, new Binding("Source"));
        source.VerticalAlignment = VerticalAlignment.Center;
        source.TextTrimming = TextTrimming.CharacterEllipsis;

        var destination = CreateMonoText("Destination");
        grid.Children.Add(destination);
        Grid.SetColumn(destination, 2);
        destination.Bind(ToolTip.TipProperty, new Binding("Destination"));
        destination.VerticalAlignment = VerticalAlignment.Center;
        destination.TextTrimming = TextTrimming.CharacterEllipsis;

        // Column 3: status badge and message
        var status = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(status);
        Grid.SetColumn(status, 3);

        var badge = new Border();
        status.Children.Add(badge);
        badge.Classes.Add("badge");
        // "neutral" is never removed, so when "success" or "danger" is also set, the styles decide
        // which class wins.
        badge.Classes.Add("neutral");
        // BindClass adds the class only while the bound flag is true and removes it when false.
        badge.BindClass("success", new Binding("IsSucceeded"), null);
        badge.BindClass("danger", new Binding("IsFailed"), null);

        var statusText = new TextBlock();
        badge.Child = statusText;
        statusText.Bind(TextBlock.TextProperty, new Binding("StateDisplay"));

        var message = new TextBlock();
        status.Children.Add(message);
        message.Classes.Add("help");
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(ToolTip.TipProperty, new Binding("Message"));
        // Keeps the message on a single line in the fixed 150 px column; the tooltip above carries
        // the full text.
        message.TextWrapping = TextWrapping.NoWrap;
        message.TextTrimming = TextTrimming.CharacterEllipsis;

        // Column 4: progress
        var progress = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(progress);
        Grid.SetColumn(progress, 4);

        // A 0 to 100 range means Percentage is read directly as a percent.
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
        };
        progress.Children.Add(progressBar);
        progressBar.Bind(ProgressBar.ValueProperty, new Binding("Percentage"));
        // Overrides any theme minimum width so the bar can shrink to fit its 150 px column.
        progressBar.MinWidth = 0;
        // While IsIndeterminate is true the bar animates instead of showing Percentage.
        progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));

        var progressText = CreateMonoText("SizeDisplay");
        progress.Children.Add(progressText);
        progressText.FontSize = 11;

        // Columns 5 to 7: right-aligned figures
        var items = CreateMonoText("PercentageDisplay");
        grid.Children.Add(items);
        Grid.SetColumn(items, 5);
        items.HorizontalAlignment = HorizontalAlignment.Right;
        items.VerticalAlignment = VerticalAlignment.Center;

        var size = CreateMonoText("TimeLeftDisplay");
        grid.Children.Add(size);
        Grid.SetColumn(size, 6);
        size.HorizontalAlignment = HorizontalAlignment.Right;
        size.VerticalAlignment = VerticalAlignment.Center;

        var time = CreateMonoText("SpeedDisplay");
        grid.Children.Add(time);
        Grid.SetColumn(time, 7);
        time.HorizontalAlignment = HorizontalAlignment.Right;
        time.VerticalAlignment = VerticalAlignment.Center;

        // Column 8: cancel button
        var cancelButton = new Button();
        grid.Children.Add(cancelButton);
        Grid.SetColumn(cancelButton, 8);
        cancelButton.Classes.Add("ghost");
        cancelButton.Classes.Add("icon");
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        // The tooltip is a fixed localized string rather than a binding.
        ToolTip.SetTip(cancelButton, Strings.Cancel);
        // The "!" prefix negates the bound value, so the button is visible only while IsFinished
        // is false.
        cancelButton.Bind(Visual.IsVisibleProperty, new Binding("!IsFinished"));

        var stopIcon = new PathIcon();
        cancelButton.Content = stopIcon;
        stopIcon.Bind(PathIcon.DataProperty, stopIcon.GetResourceObservable("Icon.StopFill"));

        return border;
    }

    /// <summary>
    /// Gives every text cell the "mono" class plus a one-way text binding to the given path;
    /// callers adjust size and alignment afterwards.
    /// </summary>
    private static TextBlock CreateMonoText(string path)
    {
        var textBlock = new TextBlock();
        textBlock.Classes.Add("mono");
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }
}
