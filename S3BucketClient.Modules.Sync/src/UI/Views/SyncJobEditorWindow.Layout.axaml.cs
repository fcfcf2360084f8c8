/*
 * Builds the sync-job editor window entirely in code, with no markup. InitializeComponent hands
 * off to BuildLayout, which sets the window size and the title binding. It then creates a two-row
 * grid: a scrolling stack of bordered sections (job, mode, schedule, exclusions, safety, licence
 * notice, error text) sits above a fixed footer with Cancel and Save. Every editable control,
 * conditional row and button reaches the view model only through string-path bindings resolved
 * against the DataContext, so these paths must match the view model's property and command names
 * exactly. No event handlers or fields are used.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Modules.Sync.UI.ViewModels;

namespace S3BucketClient.Modules.Sync.UI.Views;

public partial class SyncJobEditorWindow : ReactiveWindow<SyncJobEditorViewModel>
{
    /// <summary>
    /// Routes the conventional InitializeComponent call to BuildLayout, so whoever calls it gets
    /// the complete visual tree in one step.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
    }

    /// <summary>
    /// Creates a fresh root grid and assigns it to Content, so calling this again would replace the
    /// whole tree rather than add to it. Because every binding uses a string path, it resolves
    /// whenever a DataContext arrives, whether that happens before or after this runs.
    /// </summary>
    private void BuildLayout()
    {
        // The '!' indexer form creates a binding rather than setting a value, so the window title
        // follows the view model's Title property.
        this[!TitleProperty] = new Binding("Title");
        // Starts at 780 by 820. The minimums below stop the grid columns from collapsing, while
        // the scroll viewer absorbs any lost height.
        Width = 780;
        Height = 820;
        MinWidth = 620;
        MinHeight = 520;
        // Only centres over another window when the window is shown with an owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Row 0 takes whatever height is left after the Auto footer row, so Save and Cancel stay
        // visible however far the form is scrolled.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Content = root;

        var scrollViewer = new ScrollViewer();
        Grid.SetRow(scrollViewer, 0);
        root.Children.Add(scrollViewer);

        // Holds the sections in order, spaced 14 apart, with page margins inside the scrolling
        // area.
        var sections = new StackPanel { Spacing = 14, Margin = new Thickness(28, 24, 28, 16) };
        scrollViewer.Content = sections;

        // Job
        var jobPanel = new StackPanel { Spacing = 10 };
        // The look of each section comes from styles matching the "panel" class; no visual
        // properties are set here.
        sections.Children.Add(new Border { Classes = { "panel" }, Child = jobPanel });

        jobPanel.Children.Add(new TextBlock { Classes = { "panelTitle" }, Text = Strings.SectionJob });
        jobPanel.Children.Add(new TextBlock { Classes = { "formLabel" }, Text = Strings.Name });
        // TextBox.Text binds two-way by default in Avalonia, so typing writes straight back to
        // Name.
        jobPanel.Children.Add(new TextBox { [!TextBox.TextProperty] = new Binding("Name") });

        jobPanel.Children.Add(new TextBlock { Classes = { "formLabel" }, Text = Strings.LocalFolder });
        // Gives the path box all remaining width in the "*" column and the Browse button only its
        // natural width in the Auto column.
        var localFolderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        jobPanel.Children.Add(localFolderRow);
        var localFolderBox = new TextBox { [!TextBox.TextProperty] = new Binding("LocalPath") };
        Grid.SetColumn(localFolderBox, 0);
        localFolderRow.Children.Add(localFolderBox);
        // FindResource is a one-time lookup from this window up through its resource scopes, and
        // "as Geometry" yields null instead of throwing if the key is missing. In that case the
        // icon is blank, and it will not follow later resource changes.
        var browseLocalButton = new Button
        {
            [!Button.CommandProperty] = new Binding("BrowseLocalCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new PathIcon { Data = this.FindResource("Icon.Folder3Line") as Geometry },
                    new TextBlock { Text = Strings.Browse }
                }
            }
        };
        Grid.SetColumn(browseLocalButton, 1);
        localFolderRow.Children.Add(browseLocalButton);

        jobPanel.Children.Add(new TextBlock { Classes = { "formLabel" }, Text = Strings.Connection });
        // The FuncDataTemplate applies to BucketConnectionSummary items. Its inner "Name" binding
        // resolves against each summary item, not the view model. The placeholder shows while
        // SelectedConnection is null.
        jobPanel.Children.Add(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = Strings.ConnectionPlaceholder,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Connections"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedConnection"),
            ItemTemplate = new FuncDataTemplate<BucketConnectionSummary>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") })
        });

        // Mirrors the local-folder row: a stretching text box bound to RemotePath and a Browse
        // button bound to BrowseRemoteCommand.
        jobPanel.Children.Add(new TextBlock { Classes = { "formLabel" }, Text = Strings.RemoteFolder });
        var remoteFolderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        jobPanel.Children.Add(remoteFolderRow);
        var remoteFolderBox = new TextBox { [!TextBox.TextProperty] = new Binding("RemotePath") };
        Grid.SetColumn(remoteFolderBox, 0);
        remoteFolderRow.Children.Add(remoteFolderBox);
        var browseRemoteButton = new Button
        {
            [!Button.CommandProperty] = new Binding("BrowseRemoteCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new PathIcon { Data = this.FindResource("Icon.CloudLine") as Geometry },
                    new TextBlock { Text = Strings.Browse }
                }
            }
        };
        Grid.SetColumn(browseRemoteButton, 1);
        remoteFolderRow.Children.Add(browseRemoteButton);

        // Each warning string is its own DataContext, so the "." path shows the string itself.
        // Visibility comes from HasWarnings rather than from the list being empty, so the view
        // model must keep the two in step.
        jobPanel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Warnings"),
            [!IsVisibleProperty] = new Binding("HasWarnings"),
            ItemTemplate = new FuncDataTemplate<string>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding(".") })
        });

        // Mode
        var modePanel = new StackPanel { Spacing = 10 };
        sections.Children.Add(new Border { Classes = { "panel" }, Child = modePanel });

        modePanel.Children.Add(new TextBlock { Classes = { "panelTitle" }, Text = Strings.SectionMode });
        // Same pattern as the connection picker: the list comes from Modes, the selection goes to
        // SelectedMode, and each option is shown by its Title.
        modePanel.Children.Add(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Modes"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedMode"),
            ItemTemplate = new FuncDataTemplate<SyncModeOptionViewModel>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") })
        });

        // Repeats the chosen mode's title above its description. If SelectedMode is null, the
        // nested "SelectedMode.Title" path produces no value and the line is empty.
        modePanel.Children.Add(new Border
        {
            Classes = { "inset" },
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        // SemiBold marks the title line apart from the "help"-styled description
                        // below it.
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("SelectedMode.Title")
                    },
                    new TextBlock
                    {
                        Classes = { "help" },
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("ModeDescription")
                    }
                }
            }
        });

        // The conflict-policy label and picker share one panel, so a single IsTwoWay flag shows or
        // hides both together.
        modePanel.Children.Add(new StackPanel
        {
            Spacing = 6,
            [!IsVisibleProperty] = new Binding("IsTwoWay"),
            Children =
            {
                new TextBlock { Classes = { "formLabel" }, Text = Strings.ConflictPolicy },
                new ComboBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("ConflictPolicies"),
                    [!ComboBox.SelectedItemProperty] = new Binding("SelectedPolicy"),
                    ItemTemplate = new FuncDataTemplate<ConflictPolicyOptionViewModel>((_, _) =>
                        new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") })
                }
            }
        });

        // The variable is kept only so a tooltip can be attached before the box is added.
        var exactCompareBox = new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("ExactCompare"),
            Content = Strings.ExactCompare
        };
        // Puts the longer explanation in the tooltip, keeping the checkbox label short.
        ToolTip.SetTip(exactCompareBox, Strings.ExactCompareHelp);
        modePanel.Children.Add(exactCompareBox);

        // Schedule
        var schedulePanel = new StackPanel { Spacing = 10 };
        sections.Children.Add(new Border { Classes = { "panel" }, Child = schedulePanel });

        schedulePanel.Children.Add(new TextBlock { Classes = { "panelTitle" }, Text = Strings.SectionSchedule });
        // The choice made here drives the IsInterval and IsAtTime flags that show or hide the two
        // rows below.
        schedulePanel.Children.Add(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("ScheduleKinds"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedScheduleKind"),
            ItemTemplate = new FuncDataTemplate<ScheduleKindOptionViewModel>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") })
        });

        // Label at natural width, then a 100-wide number box and a 160-wide unit picker. The whole
        // row appears only while IsInterval is true.
        var intervalRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,100,160"),
            ColumnSpacing = 8,
            [!IsVisibleProperty] = new Binding("IsInterval")
        };
        schedulePanel.Children.Add(intervalRow);
        var everyLabel = new TextBlock
        {
            Classes = { "formLabel" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.Every
        };
        Grid.SetColumn(everyLabel, 0);
        intervalRow.Children.Add(everyLabel);
        // Bound as raw text; turning it into a number, and rejecting bad input, is up to the view
        // model.
        var intervalBox = new TextBox { [!TextBox.TextProperty] = new Binding("IntervalText") };
        Grid.SetColumn(intervalBox, 1);
        intervalRow.Children.Add(intervalBox);
        // Has no ItemTemplate, so each unit is displayed through the ComboBox's default
        // presentation of its item.
        var intervalUnitBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("IntervalUnits"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedIntervalUnit")
        };
        Grid.SetColumn(intervalUnitBox, 2);
        intervalRow.Children.Add(intervalUnitBox);

        // Groups the time box and the day checkboxes so that IsAtTime hides both at once.
        var timeOfDayPanel = new StackPanel
        {
            Spacing = 8,
            [!IsVisibleProperty] = new Binding("IsAtTime")
        };
        schedulePanel.Children.Add(timeOfDayPanel);
        var timeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,100"), ColumnSpacing = 8 };
        timeOfDayPanel.Children.Add(timeRow);
        var atTimeLabel = new TextBlock
        {
            Classes = { "formLabel" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.AtTime
        };
        Grid.SetColumn(atTimeLabel, 0);
        timeRow.Children.Add(atTimeLabel);
        var timeBox = new TextBox { [!TextBox.TextProperty] = new Binding("TimeText") };
        Grid.SetColumn(timeBox, 1);
        timeRow.Children.Add(timeBox);
        // A WrapPanel replaces the default vertical stack, so the day checkboxes flow across and
        // wrap on narrow windows. Each checkbox's IsSelected binds to its own DayOptionViewModel.
        timeOfDayPanel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Days"),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<DayOptionViewModel>((_, _) =>
                new CheckBox
                {
                    [!CheckBox.IsCheckedProperty] = new Binding("IsSelected"),
                    [!ContentControl.ContentProperty] = new Binding("Name")
                })
        });

        // Keeps the watch checkbox and its badge on one horizontal line.
        var watchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        schedulePanel.Children.Add(watchRow);
        var watchLocalBox = new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("WatchLocalChanges"),
            Content = Strings.WatchLocal
        };
        ToolTip.SetTip(watchLocalBox, Strings.WatchLocalHelp);
        watchRow.Children.Add(watchLocalBox);
        // The badge is static and always shown; nothing here ties it to licence state.
        watchRow.Children.Add(new Border
        {
            Classes = { "badge", "neutral" },
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = Strings.ProBadge }
        });

        // Binding visibility to the same WatchLocalChanges flag as the checkbox makes the
        // quiet-seconds and full-scan fields appear as soon as the box is ticked.
        var watchSettingsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,80,Auto,80,Auto"),
            ColumnSpacing = 8,
            [!IsVisibleProperty] = new Binding("WatchLocalChanges")
        };
        schedulePanel.Children.Add(watchSettingsRow);
        var quietSecondsLabel = new TextBlock
        {
            Classes = { "help" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.QuietSeconds
        };
        Grid.SetColumn(quietSecondsLabel, 0);
        watchSettingsRow.Children.Add(quietSecondsLabel);
        // Both watch settings are edited as text and parsed by the view model.
        var quietSecondsBox = new TextBox { [!TextBox.TextProperty] = new Binding("WatchQuietText") };
        Grid.SetColumn(quietSecondsBox, 1);
        watchSettingsRow.Children.Add(quietSecondsBox);
        var fullScanLabel = new TextBlock
        {
            Classes = { "help" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.FullScanMinutes
        };
        Grid.SetColumn(fullScanLabel, 2);
        watchSettingsRow.Children.Add(fullScanLabel);
        var fullScanBox = new TextBox { [!TextBox.TextProperty] = new Binding("FullScanText") };
        Grid.SetColumn(fullScanBox, 3);
        watchSettingsRow.Children.Add(fullScanBox);

        // Fixed wrapped text with no binding, always visible under the schedule controls.
        schedulePanel.Children.Add(new TextBlock
        {
            Classes = { "help" },
            TextWrapping = TextWrapping.Wrap,
            Text = Strings.BackgroundNotice
        });

        // Exclusions
        var exclusionsPanel = new StackPanel { Spacing = 10 };
        sections.Children.Add(new Border { Classes = { "panel" }, Child = exclusionsPanel });

        exclusionsPanel.Children.Add(new TextBlock { Classes = { "panelTitle" }, Text = Strings.SectionExclusions });
        // One checkbox per exclusion set; ticking one writes IsSelected on that item only.
        exclusionsPanel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("ExclusionSetOptions"),
            ItemTemplate = new FuncDataTemplate<ExclusionSetOptionViewModel>((_, _) =>
                new CheckBox
                {
                    [!CheckBox.IsCheckedProperty] = new Binding("IsSelected"),
                    [!ContentControl.ContentProperty] = new Binding("Title")
                })
        });
        exclusionsPanel.Children.Add(new TextBlock { Classes = { "formLabel" }, Text = Strings.CustomPatterns });
        // AcceptsReturn lets Enter insert a new line rather than submit, so several patterns can
        // be entered. NoWrap keeps each pattern on its own line, and the fixed height of 96 makes
        // longer lists scroll.
        exclusionsPanel.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("ExcludeText"),
            AcceptsReturn = true,
            Height = 96,
            TextWrapping = TextWrapping.NoWrap,
            PlaceholderText = Strings.PatternsPlaceholder
        });
        exclusionsPanel.Children.Add(new TextBlock
        {
            Classes = { "help" },
            TextWrapping = TextWrapping.Wrap,
            Text = Strings.PatternsHelp
        });

        // Label, a 100-wide size box, then the skip-hidden checkbox at natural width.
        var fileLimitsRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,100,Auto"), ColumnSpacing = 8 };
        exclusionsPanel.Children.Add(fileLimitsRow);
        var maxFileSizeLabel = new TextBlock
        {
            Classes = { "help" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.MaxFileSize
        };
        Grid.SetColumn(maxFileSizeLabel, 0);
        fileLimitsRow.Children.Add(maxFileSizeLabel);
        var maxFileSizeBox = new TextBox { [!TextBox.TextProperty] = new Binding("MaxSizeText") };
        Grid.SetColumn(maxFileSizeBox, 1);
        fileLimitsRow.Children.Add(maxFileSizeBox);
        var skipHiddenBox = new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("SkipHidden"),
            Content = Strings.SkipHidden
        };
        Grid.SetColumn(skipHiddenBox, 2);
        fileLimitsRow.Children.Add(skipHiddenBox);

        // Shows a summary computed by the view model; this view only displays it.
        exclusionsPanel.Children.Add(new Border
        {
            Classes = { "inset" },
            Child = new TextBlock
            {
                Classes = { "help" },
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("ExclusionCountText")
            }
        });

        // Safety
        var safetyPanel = new StackPanel { Spacing = 10 };
        sections.Children.Add(new Border { Classes = { "panel" }, Child = safetyPanel });

        safetyPanel.Children.Add(new TextBlock { Classes = { "panelTitle" }, Text = Strings.SectionSafety });

        // The threshold inputs appear only when DeletesAnything is true.
        var thresholdRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,70,Auto,90"),
            ColumnSpacing = 8,
            [!IsVisibleProperty] = new Binding("DeletesAnything")
        };
        safetyPanel.Children.Add(thresholdRow);
        var thresholdPercentLabel = new TextBlock
        {
            Classes = { "help" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.ThresholdPercent
        };
        Grid.SetColumn(thresholdPercentLabel, 0);
        thresholdRow.Children.Add(thresholdPercentLabel);
        var thresholdPercentBox = new TextBox { [!TextBox.TextProperty] = new Binding("ThresholdPercentText") };
        Grid.SetColumn(thresholdPercentBox, 1);
        thresholdRow.Children.Add(thresholdPercentBox);
        var thresholdCountLabel = new TextBlock
        {
            Classes = { "help" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.ThresholdCount
        };
        Grid.SetColumn(thresholdCountLabel, 2);
        thresholdRow.Children.Add(thresholdCountLabel);
        var thresholdCountBox = new TextBox { [!TextBox.TextProperty] = new Binding("ThresholdCountText") };
        Grid.SetColumn(thresholdCountBox, 3);
        thresholdRow.Children.Add(thresholdCountBox);

        // Bound to the same DeletesAnything flag as the threshold row, so the explanation never
        // shows without its inputs.
        safetyPanel.Children.Add(new TextBlock
        {
            Classes = { "help" },
            TextWrapping = TextWrapping.Wrap,
            [!IsVisibleProperty] = new Binding("DeletesAnything"),
            Text = Strings.ThresholdHelp
        });

        // Depends on DeletesRemote rather than DeletesAnything, so it can be hidden while the
        // threshold row is still shown.
        var moveToTrashBox = new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("MoveToTrash"),
            [!IsVisibleProperty] = new Binding("DeletesRemote"),
            Content = Strings.MoveToTrash
        };
        // As with the other options, the longer explanation goes in a tooltip.
        ToolTip.SetTip(moveToTrashBox, Strings.MoveToTrashHelp);
        safetyPanel.Children.Add(moveToTrashBox);

        // Always visible, unlike the deletion controls above it.
        var parallelismRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,70"), ColumnSpacing = 8 };
        safetyPanel.Children.Add(parallelismRow);
        var parallelismLabel = new TextBlock
        {
            Classes = { "help" },
            VerticalAlignment = VerticalAlignment.Center,
            Text = Strings.Parallelism
        };
        Grid.SetColumn(parallelismLabel, 0);
        parallelismRow.Children.Add(parallelismLabel);
        var parallelismBox = new TextBox { [!TextBox.TextProperty] = new Binding("ParallelismText") };
        Grid.SetColumn(parallelismBox, 1);
        parallelismRow.Children.Add(parallelismBox);

        // License notice
        var noticeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        // The inset notice appears only while HasProNotice is true. Its text comes from ProNotice.
        sections.Children.Add(new Border
        {
            Classes = { "inset" },
            [!IsVisibleProperty] = new Binding("HasProNotice"),
            Child = noticeGrid
        });
        // Top alignment plus a 2-pixel top margin keeps the 14-by-14 lock icon level with the
        // first line of the notice when it wraps.
        var lockIcon = new PathIcon
        {
            Data = this.FindResource("Icon.LockLine") as Geometry,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(lockIcon, 0);
        noticeGrid.Children.Add(lockIcon);
        var noticeText = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("ProNotice")
        };
        Grid.SetColumn(noticeText, 1);
        noticeGrid.Children.Add(noticeText);

        // Kept last in the scrolling stack. Text and visibility come from ErrorText and HasError
        // separately, so an error can be set while still hidden.
        sections.Children.Add(new TextBlock
        {
            Classes = { "error" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("ErrorText"),
            [!IsVisibleProperty] = new Binding("HasError")
        });

        // Footer
        var footer = new Border
        {
            Padding = new Thickness(28, 14, 28, 14),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // Row 1 is the Auto row, so the footer keeps its natural height outside the scroll viewer.
        Grid.SetRow(footer, 1);
        // GetResourceObservable keeps the border brush bound to the LineBrush resource, so it
        // updates if the resource changes, unlike the one-time icon lookups.
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("LineBrush"));
        root.Children.Add(footer);

        // The "primary" class gives Save its emphasised style. Whether it can be pressed follows
        // SaveCommand's executable state.
        var saveButton = new Button
        {
            Classes = { "primary" },
            [!Button.CommandProperty] = new Binding("SaveCommand"),
            Content = Strings.Save
        };
        // Right-aligned and added in this order, so Cancel sits to the left and Save is the
        // rightmost button.
        footer.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                new Button
                {
                    // Nothing here closes the window; what Cancel does is entirely up to
                    // CancelCommand.
                    [!Button.CommandProperty] = new Binding("CancelCommand"),
                    Content = Strings.Cancel
                },
                saveButton
            }
        };
    }
}
