/*
 * Builds the browser screen's whole visual tree in code. At the top is an upload/download toolbar.
 * Below it, local and remote tab panes sit side by side, split by a draggable 10 px column. A row
 * splitter separates them from an operations panel that starts 230 px tall and can shrink to 120
 * px. Almost every value comes from a binding path on BrowserViewModel, and the operations tab
 * rebinds its DataContext to Operations, so the paths inside it resolve there. InitializeComponent
 * calls AddStyles first, then builds the tree, and registers the three named controls last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using GridLength = Avalonia.Controls.GridLength;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class BrowserView : ReactiveUserControl<BrowserViewModel>
{
    /// <summary>
    /// These are fields because they are registered by name in the NameScope at the end of
    /// InitializeComponent. They are set there, which is why null! is used.
    /// </summary>
    private ListBox LocalTabStrip = null!;
    /// <summary>
    /// Sits in column 0 of its header grid, sharing that row with AddRemoteTabButton in column 1.
    /// It is styled as a tab strip exactly like LocalTabStrip.
    /// </summary>
    private ListBox RemoteTabStrip = null!;
    /// <summary>
    /// Its IsEnabled is bound to Connections.Count. While that count is zero, the button stays
    /// disabled and the remote empty-state hint shows the add-a-connection text instead.
    /// </summary>
    private Button AddRemoteTabButton = null!;

    /// <summary>
    /// Styles go in before any controls are created. The root Content is set before the name scope
    /// is completed, so the named controls are already in the tree. Bindings with "!Count" turn a
    /// count of zero into true, so the empty-state hints show only when their list is empty.
    /// </summary>
    private void InitializeComponent()
    {
        this.AddStyles();

        this.LocalTabStrip = new ListBox
        {
            Name = "LocalTabStrip",
            [Grid.ColumnProperty] = 0,
            Classes = { "tabStrip" },
            HorizontalAlignment = HorizontalAlignment.Left,
            [!ItemsControl.ItemsSourceProperty] = new Binding("LocalTabs"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedLocalTab"),
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildLocalTabsPanel()),
            ItemTemplate = new FuncDataTemplate<FilePaneViewModel>((_, _) => BuildLocalTab()),
        };

        this.RemoteTabStrip = new ListBox
        {
            Name = "RemoteTabStrip",
            [Grid.ColumnProperty] = 0,
            Classes = { "tabStrip" },
            HorizontalAlignment = HorizontalAlignment.Left,
            [!ItemsControl.ItemsSourceProperty] = new Binding("RemoteTabs"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedRemoteTab"),
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildRemoteTabsPanel()),
            ItemTemplate = new FuncDataTemplate<FilePaneViewModel>((_, _) => BuildRemoteTab()),
        };

        this.AddRemoteTabButton = new Button
        {
            Name = "AddRemoteTabButton",
            [Grid.ColumnProperty] = 1,
            Classes = { "ghost", "icon" },
            [ToolTip.TipProperty] = Strings.OpenConnectionTab,
            VerticalAlignment = VerticalAlignment.Center,
            [!InputElement.IsEnabledProperty] = new Binding("Connections.Count"),
            Content = Icon("Icon.AddLine"),
        };

        var toolbar = new Grid
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                new StackPanel
                {
                    [Grid.ColumnProperty] = 0,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new Button
                        {
                            Classes = { "primary", "small" },
                            [!Button.CommandProperty] = new Binding("UploadCommand"),
                            [ToolTip.TipProperty] = Strings.UploadTooltip,
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    Icon("Icon.UploadLine"),
                                    new TextBlock { Text = Strings.Upload },
                                    Icon("Icon.ArrowRightLine"),
                                },
                            },
                        },
                        new Button
                        {
                            Classes = { "small" },
                            [!Button.CommandProperty] = new Binding("DownloadCommand"),
                            [ToolTip.TipProperty] = Strings.DownloadTooltip,
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    Icon("Icon.ArrowLeftLine"),
                                    new TextBlock { Text = Strings.Download },
                                    Icon("Icon.DownloadLine"),
                                },
                            },
                        },
                    },
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "mono" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = Strings.MultiSelectHint,
                },
            },
        };

        var localPane = new Grid
        {
            [Grid.ColumnProperty] = 0,
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                new Grid
                {
                    [Grid.RowProperty] = 0,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 4,
                    Children =
                    {
                        this.LocalTabStrip,
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "ghost", "icon" },
                            [!Button.CommandProperty] = new Binding("AddLocalTabCommand"),
                            [ToolTip.TipProperty] = Strings.NewLocalTab,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 0, 2),
                            Content = Icon("Icon.AddLine"),
                        },
                    },
                },
                new Border
                {
                    [Grid.RowProperty] = 1,
                    Classes = { "pane" },
                    Child = new Panel
                    {
                        Children =
                        {
                            new ContentControl
                            {
                                [!ContentControl.ContentProperty] = new Binding("SelectedLocalTab"),
                                ContentTemplate = new FuncDataTemplate<FilePaneViewModel>((_, _) => BuildLocalPane()),
                            },
                            new StackPanel
                            {
                                Spacing = 10,
                                Margin = new Thickness(28),
                                [!Visual.IsVisibleProperty] = new Binding("!LocalTabs.Count"),
                                Children =
                                {
                                    new TextBlock { Classes = { "panelTitle" }, Text = Strings.NoLocalFolder },
                                    new TextBlock { Classes = { "lead" }, Text = Strings.NoLocalFolderHint },
                                },
                            },
                        },
                    },
                },
            },
        };

        var remotePane = new Grid
        {
            [Grid.ColumnProperty] = 2,
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                new Grid
                {
                    [Grid.RowProperty] = 0,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 4,
                    Children =
                    {
                        this.RemoteTabStrip,
                        this.AddRemoteTabButton,
                    },
                },
                new Border
                {
                    [Grid.RowProperty] = 1,
                    Classes = { "pane" },
                    Child = new Panel
                    {
                        Children =
                        {
                            new ContentControl
                            {
                                [!ContentControl.ContentProperty] = new Binding("SelectedRemoteTab"),
                                ContentTemplate = new FuncDataTemplate<FilePaneViewModel>((_, _) => BuildRemotePane()),
                            },
                            new StackPanel
                            {
                                Spacing = 10,
                                Margin = new Thickness(28),
                                [!Visual.IsVisibleProperty] = new Binding("!RemoteTabs.Count"),
                                Children =
                                {
                                    new Border
                                    {
                                        Classes = { "iconTile" },
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                        Margin = new Thickness(0, 0, 0, 6),
                                        Child = Icon("Icon.CloudLine"),
                                    },
                                    new TextBlock { Classes = { "panelTitle" }, Text = Strings.NoConnectionOpen },
                                    new TextBlock
                                    {
                                        Classes = { "lead" },
                                        MaxWidth = 420,
                                        Text = Strings.NoConnectionOpenHint,
                                        [!Visual.IsVisibleProperty] = new Binding("Connections.Count"),
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "lead" },
                                        MaxWidth = 420,
                                        Text = Strings.AddConnectionFirst,
                                        [!Visual.IsVisibleProperty] = new Binding("!Connections.Count"),
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        var panes = new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*,10,*"),
            MinHeight = 200,
            Children =
            {
                localPane,
                new GridSplitter
                {
                    [Grid.ColumnProperty] = 1,
                    Background = Brushes.Transparent,
                    ResizeDirection = GridResizeDirection.Columns,
                },
                remotePane,
            },
        };

        var operationsTab = new TabItem
        {
            Header = new TextBlock { [!TextBlock.TextProperty] = new Binding("Operations.HeaderText") },
            Content = new Panel
            {
                [!StyledElement.DataContextProperty] = new Binding("Operations"),
                Children =
                {
                    new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                        Children =
                        {
                            new Grid
                            {
                                [Grid.RowProperty] = 0,
                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                Margin = new Thickness(14, 4, 14, 8),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 0,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        Children =
                                        {
                                            FilterButton(Strings.FilterAll, "IsFilterAll", "ShowAllCommand"),
                                            FilterButton(Strings.FilterRunning, "IsFilterRunning", "ShowRunningCommand"),
                                            FilterButton(Strings.FilterFailed, "IsFilterFailed", "ShowFailedCommand"),
                                            FilterButton(Strings.FilterSuccess, "IsFilterSucceeded", "ShowSucceededCommand"),
                                        },
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 4,
                                        Children =
                                        {
                                            new Button
                                            {
                                                Classes = { "ghost", "small" },
                                                Content = Strings.CancelAll,
                                                [!Button.CommandProperty] = new Binding("CancelAllCommand"),
                                            },
                                            new Button
                                            {
                                                Classes = { "ghost", "icon" },
                                                [!Button.CommandProperty] = new Binding("ClearFinishedCommand"),
                                                [ToolTip.TipProperty] = Strings.ClearFinished,
                                                Content = Icon("Icon.DeleteBinLine"),
                                            },
                                        },
                                    },
                                },
                            },
                            new Grid
                            {
                                [Grid.RowProperty] = 1,
                                Classes = { "opColumns" },
                                ColumnDefinitions = new ColumnDefinitions("110,2*,2*,150,150,50,70,90,32"),
                                ColumnSpacing = 10,
                                Margin = new Thickness(18, 0, 18, 6),
                                Children =
                                {
                                    ColumnHead(0, Strings.ColumnJob),
                                    ColumnHead(1, Strings.ColumnSource),
                                    ColumnHead(2, Strings.ColumnDestination),
                                    ColumnHead(3, Strings.ColumnStatus),
                                    ColumnHead(4, Strings.ColumnProgress),
                                    ColumnHead(5, "%", HorizontalAlignment.Right),
                                    ColumnHead(6, Strings.ColumnTimeLeft, HorizontalAlignment.Right),
                                    ColumnHead(7, Strings.ColumnSpeed, HorizontalAlignment.Right),
                                },
                            },
                            new Border
                            {
                                [Grid.RowProperty] = 2,
                                [!Border.BorderBrushProperty] = new DynamicResourceExtension("LineBrush"),
                                BorderThickness = new Thickness(0, 1, 0, 0),
                                Child = new Panel
                                {
                                    Children =
                                    {
                                        new ScrollViewer
                                        {
                                            Content = new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Visible"),
                                                Margin = new Thickness(8, 4, 8, 4),
                                                ItemTemplate = new FuncDataTemplate<OperationViewModel>((_, _) => BuildOperationRow()),
                                            },
                                        },
                                        new TextBlock
                                        {
                                            Classes = { "muted" },
                                            Margin = new Thickness(18, 12, 18, 12),
                                            Text = Strings.NoOperations,
                                            [!Visual.IsVisibleProperty] = new Binding("!Visible.Count"),
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        this.Content = new Grid
        {
            Margin = new Thickness(16, 14, 16, 14),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(1, GridUnitType.Star) { MinHeight = 220 },
                new RowDefinition(8, GridUnitType.Pixel),
                new RowDefinition(230, GridUnitType.Pixel) { MinHeight = 120 },
            },
            Children =
            {
                toolbar,
                panes,
                new GridSplitter
                {
                    [Grid.RowProperty] = 2,
                    Background = Brushes.Transparent,
                    ResizeDirection = GridResizeDirection.Rows,
                },
                new Border
                {
                    [Grid.RowProperty] = 3,
                    Classes = { "panel" },
                    Padding = new Thickness(0),
                    Child = new TabControl
                    {
                        Classes = { "bottomTabs" },
                        Items = { operationsTab },
                    },
                },
            },
        };

        var nameScope = new NameScope();
        nameScope.Register("LocalTabStrip", this.LocalTabStrip);
        nameScope.Register("RemoteTabStrip", this.RemoteTabStrip);
        nameScope.Register("AddRemoteTabButton", this.AddRemoteTabButton);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Each style is appended to this.Styles in the order written. Where two selectors match the
    /// same element with equal weight, the later one wins, so the hover, selected and active rules
    /// must stay after the base rules they override.
    /// </summary>
    private void AddStyles()
    {
        // The horizontal scrollbar is hidden but still scrolls. Vertical scrolling is disabled, so
        // the tabs stay on one row.
        this.Styles.Add(new Style(x => x.OfType<ListBox>().Class("tabStrip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden),
                new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
            },
        });

        // Zero padding lets the "tab" Border fill the whole item. The 4 px right margin separates
        // neighbouring tabs.
        this.Styles.Add(new Style(x => TabStripItem(x))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10, 10, 0, 0)),
            },
        });

        // Each pseudo-class combination is listed so the presenter stays transparent in every
        // state. That leaves the "tab" Border as the only visible background.
        this.Styles.Add(new Style(x => Selectors.Or(
            TabItemPresenter(TabStripItem(x)),
            TabItemPresenter(TabStripItem(x).Class(":pointerover")),
            TabItemPresenter(TabStripItem(x).Class(":selected")),
            TabItemPresenter(TabStripItem(x).Class(":selected").Class(":pointerover")),
            TabItemPresenter(TabStripItem(x).Class(":pressed"))))
        {
            // One setter serves all five alternatives joined by Selectors.Or. Any new pseudo-class
            // state would need another alternative here, or the presenter's own background shows
            // again.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
            },
        });

        // Width is bounded to 120–220 px. There is no bottom border, so the tab joins the pane
        // below it.
        this.Styles.Add(new Style(x => x.OfType<Border>().Class("tab"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10, 10, 0, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 0, 4, 0)),
                new Setter(Layoutable.HeightProperty, 36d),
                new Setter(Layoutable.MinWidthProperty, 120d),
                new Setter(Layoutable.MaxWidthProperty, 220d),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BgDeepBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 0)),
            },
        });

        // Gives every text inside a tab 13 px muted text. Later the selected-tab rule replaces
        // only the foreground, so the font size holds for all tabs.
        this.Styles.Add(new Style(x => x.OfType<Border>().Class("tab").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush")),
            },
        });

        // Matches only PathIcons carrying the tabIcon class, so other icons inside a tab keep
        // their own size and colour. These are 14 by 14 px in the subtle brush until the tab is
        // selected.
        this.Styles.Add(new Style(x => x.OfType<Border>().Class("tab").Descendant().OfType<PathIcon>().Class("tabIcon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 14d),
                new Setter(Layoutable.HeightProperty, 14d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSubtleBrush")),
            },
        });

        // This must stay before the :selected rule. When both match, the later style wins, so a
        // hovered selected tab keeps SurfaceBrush.
        this.Styles.Add(new Style(x => TabStripItem(x).Class(":pointerover").Descendant().OfType<Border>().Class("tab"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceRaisedBrush")),
            },
        });

        // The selected tab takes the same SurfaceBrush background and LineStrongBrush border as
        // the pane style. With no bottom border, the active tab looks joined to the pane beneath
        // it.
        this.Styles.Add(new Style(x => TabStripItem(x).Class(":selected").Descendant().OfType<Border>().Class("tab"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineStrongBrush")),
            },
        });

        // Placed after the general tab text rule, so in a selected tab TextBrush overrides
        // TextMutedBrush.
        this.Styles.Add(new Style(x => TabStripItem(x).Class(":selected").Descendant().OfType<Border>().Class("tab").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush")),
            },
        });

        // The selected tab's icon switches from TextSubtleBrush to AccentBrush. This relies on
        // coming after the general tabIcon rule above.
        this.Styles.Add(new Style(x => TabStripItem(x).Class(":selected").Descendant().OfType<Border>().Class("tab").Descendant().OfType<PathIcon>().Class("tabIcon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
            },
        });

        // MinHeight is reset to 0 so an inherited minimum cannot push the button above 22 px.
        this.Styles.Add(new Style(x => x.OfType<Button>().Class("tabClose"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 22d),
                new Setter(Layoutable.HeightProperty, 22d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            },
        });

        // A 12 px icon in a 22 px button with zero padding leaves (22 − 12) / 2 = 5 px of space on
        // each side.
        this.Styles.Add(new Style(x => x.OfType<Button>().Class("tabClose").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 12d),
                new Setter(Layoutable.HeightProperty, 12d),
            },
        });

        // The top-left corner is square because the left-aligned first tab sits flush on it.
        this.Styles.Add(new Style(x => x.OfType<Border>().Class("pane"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineStrongBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(0, 14, 14, 14)),
            },
        });

        // Base look for the four filter buttons in the operations header. The active rule below
        // only adds colours, so these sizes hold in both states.
        this.Styles.Add(new Style(x => x.OfType<Button>().Class("filter"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
            },
        });

        // This only applies while BindClass in FilterButton has set "active".
        this.Styles.Add(new Style(x => x.OfType<Button>().Class("filter").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentTintStrongBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderGoldBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentSoftBrush")),
            },
        });

        // The header grid has nine columns but only eight headings. The 32 px last column is left
        // without a label.
        this.Styles.Add(new Style(x => x.OfType<Grid>().Class("opColumns").Descendant().OfType<TextBlock>().Class("head"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFontFamily")),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSubtleBrush")),
            },
        });

        // Zero padding lets the tab content reach the edges of the surrounding panel Border, which
        // also has its padding set to 0.
        this.Styles.Add(new Style(x => x.OfType<TabControl>().Class("bottomTabs"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            },
        });

        // Affects only TabItems under a bottomTabs TabControl, so other tab controls in the
        // application keep their theme sizing.
        this.Styles.Add(new Style(x => x.OfType<TabControl>().Class("bottomTabs").Descendant().OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
            },
        });
    }

    /// <summary>
    /// Shared prefix for every tab-strip selector. It matches any ListBoxItem at any depth under a
    /// ListBox with the tabStrip class, so the local and remote strips are styled alike. The style
    /// lambdas pass their x straight in, and further classes are chained onto the result.
    /// </summary>
    private static Selector TabStripItem(Selector? selector) =>
        selector.OfType<ListBox>().Class("tabStrip").Descendant().OfType<ListBoxItem>();

    /// <summary>
    /// Template() crosses into the ListBoxItem's control template. If no part named
    /// PART_ContentPresenter exists there, the selector matches nothing.
    /// </summary>
    private static Selector TabItemPresenter(Selector item) =>
        item.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

    /// <summary>
    /// Data is null when there is no Application, the key is missing, or the resource is not a
    /// Geometry. In that case the icon is empty and nothing throws.
    /// </summary>
    private static PathIcon Icon(string key) =>
        new() { Data = Avalonia.Application.Current?.FindResource(key) as Geometry };

    /// <summary>
    /// Builds one of the four filter toggles. Both paths are resolved against the Operations
    /// object, because the enclosing Panel binds its DataContext to Operations. For example,
    /// "IsFilterRunning" and "ShowRunningCommand" are read from Operations, not from
    /// BrowserViewModel.
    /// </summary>
    private static Button FilterButton(string text, string activePath, string commandPath)
    {
        // The content is the plain label string, so the button's default template shows it as
        // text.
        var button = new Button
        {
            Classes = { "filter" },
            Content = text,
            [!Button.CommandProperty] = new Binding(commandPath),
        };
        // The "active" class is added or removed as the bound value changes. The anchor argument
        // is passed as null.
        button.BindClass("active", new Binding(activePath), null!);
        // The class binding stays attached to the returned button for as long as it lives. Its
        // "active" state therefore follows the view model after the button is placed in the tree.
        return button;
    }

    /// <summary>
    /// Stretch is the default. Only the numeric columns pass Right.
    /// </summary>
    private static TextBlock ColumnHead(int column, string text, HorizontalAlignment alignment = HorizontalAlignment.Stretch) =>
        new()
        {
            [Grid.ColumnProperty] = column,
            Classes = { "head" },
            Text = text,
            HorizontalAlignment = alignment,
        };
}
