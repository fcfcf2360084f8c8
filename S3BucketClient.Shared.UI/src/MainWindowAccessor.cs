using Avalonia.Controls;

namespace S3BucketClient.Shared.UI;

/// <summary>Holds the application's main window once the host has created it (owner for dialogs and notifications).</summary>
public sealed class MainWindowAccessor
{
    public Window? Current { get; set; }
}
