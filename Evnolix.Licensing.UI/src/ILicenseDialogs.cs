using Evnolix.Licensing;

namespace Evnolix.Licensing.UI;

/// <summary>
/// The three things the shared license dialog needs and the host application must supply:
/// progress feedback (blocking modal), a confirmation prompt, and opening a URL in the
/// default browser. Keeping these behind an interface is what lets the UI project stay
/// independent of the host application's view-models and dialog layer.
/// </summary>
public interface ILicenseDialogs
{
    /// <summary>
    /// Runs <paramref name="work"/> while a modal progress dialog is shown, blocking the
    /// rest of the app.
    /// </summary>
    Task<T> RunWithProgressAsync<T>(string message, Func<Task<T>> work);

    /// <summary>Asks the user a yes/no question, returning true for an affirmative answer.</summary>
    Task<bool> ConfirmAsync(string title, string message, bool isDestructive);

    /// <summary>Opens a URL in the user's default browser.</summary>
    Task OpenUrlAsync(Uri url);
}
