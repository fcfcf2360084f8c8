/*
 * Builds in code the templates for the browser's tab strip: a horizontal panel that lays out the
 * tabs, a header for each tab, and the content shown for each tab. The header and content
 * factories ignore their data argument, so the header's bindings to TabIcon, Title and
 * CloseCommand resolve against whatever data context the built control receives. The tab item
 * objects must expose those property names for the header to fill in and for the close button to
 * work.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using S3BucketClient.Shared.UI;
namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>
/// Multi-tab browser hosting <see cref="FilePaneView"/> tabs.
/// </summary>
public partial class BrowserView : ReactiveUserControl<BrowserViewModel>
{
    internal static FuncTemplate<Panel?> CreateTabPanelTemplate() =>
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    internal static FuncDataTemplate<object> CreateTabHeaderTemplate(bool withToolTip) =>
        new((_, _) =>
        {
            var closeIcon = new PathIcon();
            // The icon follows the resource observable instead of being set once, so it picks up
            // changes to the "Icon.CloseLine" resource.
            closeIcon.Bind(PathIcon.DataProperty, closeIcon.GetResourceObservable("Icon.CloseLine"));

            var closeButton = new Button
            {
                [Grid.ColumnProperty] = 2,
                Classes =
                {
                    "ghost",
                    "tabClose",
                },
                [!Button.CommandProperty] = new Binding("CloseCommand"),
                Content = closeIcon,
            };
            ToolTip.SetTip(closeButton, Strings.CloseTab);

            var tab = new Border
            {
                Classes =
                {
                    "tab",
                },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        new PathIcon
                        {
                            [Grid.ColumnProperty] = 0,
                            Classes =
                            {
                                "tabIcon",
                            },
                            [!PathIcon.DataProperty] = new Binding("TabIcon")
                            {
                                Converter = IconConverters.FromResourceKey,
                            },
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("Title"),
                            VerticalAlignment = VerticalAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        closeButton,
                    },
                },
            };

            // The tooltip repeats the full title, which the header may have cut short.
            if (withToolTip)
            {
                tab[!ToolTip.TipProperty] = new Binding("Title");
            }

            return tab;
        });

    /// <summary>
    /// Each time the template is built, it creates a new FilePaneView.
    /// </summary>
    internal static FuncDataTemplate<object> CreateTabContentTemplate() =>
        new((_, _) => new FilePaneView());
}
