using Avalonia.Controls;

namespace S3BucketClient.Shared.UI;

/// <summary>Adds items to the tray menu and a line to its tooltip.</summary>
public interface ITrayContributor
{
    /// <summary>Position among the contributors, lowest first.</summary>
    int Order => 0;

    /// <summary>Raised when the menu items or the status changed.</summary>
    event EventHandler? Changed;

    /// <summary>A tooltip line, or null for none.</summary>
    string? Status { get; }

    IReadOnlyList<NativeMenuItemBase> BuildMenuItems();
}

/// <summary>Work started once the application is up.</summary>
public interface IStartupParticipant
{
    Task StartAsync(CancellationToken cancellationToken);
}

/// <summary>Work done before the application exits.</summary>
public interface IShutdownParticipant
{
    Task ShutdownAsync();

    /// <summary>A warning shown before exiting (e.g. work still running), or null for none.</summary>
    string? GetExitWarning() => null;
}

/// <summary>An extra section on the settings page, shown below the application options.</summary>
public interface ISettingsSection
{
    string Header { get; }

    int Order => 0;
}
