using Avalonia.Controls;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

// Openers the pane view calls as XWindow.ShowDialog(this, viewModel): each shows its window modal
// over the window holding the calling control, and answers the dialog's default when there is none.

public partial class PreviewWindow
{
    public static Task ShowDialog(Control owner, FilePreviewViewModel viewModel) =>
        DialogWindows.ShowAsync<object?>(owner, () => new PreviewWindow(viewModel));
}

public partial class PermissionsWindow
{
    public static Task<bool> ShowDialog(Control owner, PermissionsViewModel viewModel) =>
        DialogWindows.ShowAsync<bool>(owner, () => new PermissionsWindow(viewModel));
}

public partial class MetadataWindow
{
    public static Task<bool> ShowDialog(Control owner, MetadataViewModel viewModel) =>
        DialogWindows.ShowAsync<bool>(owner, () => new MetadataWindow(viewModel));
}

public partial class VersionHistoryWindow
{
    public static Task<bool> ShowDialog(Control owner, VersionHistoryViewModel viewModel) =>
        DialogWindows.ShowAsync<bool>(owner, () => new VersionHistoryWindow(viewModel));
}

public partial class BucketSettingsWindow
{
    public static Task ShowDialog(Control owner, BucketSettingsViewModel viewModel) =>
        DialogWindows.ShowAsync<object?>(owner, () => new BucketSettingsWindow(viewModel));
}

public partial class PointInTimeWindow
{
    public static Task<DateTimeOffset?> ShowDialog(Control owner, PointInTimeViewModel viewModel) =>
        DialogWindows.ShowAsync<DateTimeOffset?>(owner, () => new PointInTimeWindow(viewModel));
}

public partial class ShareLinkWindow
{
    public static Task ShowDialog(Control owner, ShareLinkViewModel viewModel) =>
        DialogWindows.ShowAsync<object?>(owner, () => new ShareLinkWindow(viewModel));
}

internal static class DialogWindows
{
    public static async Task<T?> ShowAsync<T>(Control owner, Func<Window> create)
    {
        if (TopLevel.GetTopLevel(owner) is not Window window)
        {
            return default;
        }

        return await create().ShowDialog<T?>(window);
    }
}
