using Avalonia.Controls;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>The tab strips and pane contents, built from the shared tab templates.</summary>
public partial class BrowserView : ReactiveUserControl<BrowserViewModel>
{
    private static Panel BuildLocalTabsPanel() => CreateTabPanelTemplate().Build()!;

    private static Panel BuildRemoteTabsPanel() => CreateTabPanelTemplate().Build()!;

    private static Control BuildLocalTab() => CreateTabHeaderTemplate(withToolTip: false).Build(null)!;

    /// <summary>Remote titles name a connection (and a snapshot time), so the whole title shows as a tip.</summary>
    private static Control BuildRemoteTab() => CreateTabHeaderTemplate(withToolTip: true).Build(null)!;

    private static Control BuildLocalPane() => CreateTabContentTemplate().Build(null)!;

    private static Control BuildRemotePane() => CreateTabContentTemplate().Build(null)!;
}
