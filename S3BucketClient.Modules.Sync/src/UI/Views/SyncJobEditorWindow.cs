/*
 * Builds small Avalonia controls in code, wiring their text, visibility or check state to
 * properties by name through bindings, so the values come from whatever DataContext each control
 * ends up with. The factories share no state and can be called in any order, and every call
 * returns a new control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Modules.Sync.UI.ViewModels;

namespace S3BucketClient.Modules.Sync.UI.Views;

public partial class SyncJobEditorWindow : ReactiveUI.Avalonia.ReactiveWindow<SyncJobEditorViewModel>
{
    private static Control CreateErrorMessageText()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ErrorMessage")
        };
    }

    private static Control CreateErrorRow()
    {
        // The message TextBlock uses a Binding with no path, so it shows the DataContext object
        // itself rather than one of its properties, and the context is expected to be the message
        // value.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new PathIcon
                {
                    // If there is no current Application, or the resource is missing or is not a
                    // Geometry, Data stays null and the icon draws nothing while the row still
                    // shows the message.
                    Data = Avalonia.Application.Current?.FindResource("Icon.ErrorWarningLine") as Geometry,
                    Width = 14,
                    Height = 14
                },
                new TextBlock
                {
                    Classes = { "help" },
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding()
                }
            }
        };
    }

    private static Control CreateProOptionRow()
    {
        // The "Pro" badge shares the row with the label and is shown or hidden by the context's
        // IsPro value.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Label")
                },
                new Border
                {
                    Classes = { "badge", "neutral" },
                    [!Visual.IsVisibleProperty] = new Binding("IsPro"),
                    Child = new TextBlock { Text = Strings.ProBadge }
                }
            }
        };
    }

    private static Control CreateNameText()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        };
    }

    private static Control CreateProModeRow()
    {
        // Same layout as the option row, but the text is read from Name instead of Label.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Name")
                },
                new Border
                {
                    Classes = { "badge", "neutral" },
                    [!Visual.IsVisibleProperty] = new Binding("IsPro"),
                    Child = new TextBlock { Text = Strings.ProBadge }
                }
            }
        };
    }

    /// <summary>
    /// Returned as a Panel, so it can serve anywhere a plain panel is accepted, with 12 units of
    /// spacing between items.
    /// </summary>
    private static Panel CreateHorizontalItemsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
    }

    private static Control CreateOptionCheckBox()
    {
        // IsChecked binds two-way by default on a CheckBox, so ticking the box writes back to
        // IsSelected on the context.
        return new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("IsSelected"),
            [!ContentControl.ContentProperty] = new Binding("Label")
        };
    }

    private static Control CreateVerifyHashesRow()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new CheckBox
                {
                    // Ticking the box writes back to VerifyHashes, while the monospace text beside
                    // it only displays VerifyHashesLabelHash and is centred to line up with the
                    // box.
                    [!CheckBox.IsCheckedProperty] = new Binding("VerifyHashes"),
                    [!ContentControl.ContentProperty] = new Binding("VerifyHashesLabel")
                },
                new TextBlock
                {
                    Classes = { "mono" },
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding("VerifyHashesLabelHash")
                }
            }
        };
    }
}
