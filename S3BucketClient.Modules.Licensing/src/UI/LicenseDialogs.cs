using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Licensing.UI;

/// <summary>
/// Bridges the <see cref="Evnolix.Licensing.UI"/> servicing view-models to <see cref="DialogService"/>, so the blocking
/// activation/deactivation step shows the loading overlay and confirmations use the app's dialog.
/// </summary>
internal sealed class LicenseDialogs(DialogService dialogService) : Evnolix.Licensing.UI.ILicenseDialogs
{
    /// <inheritdoc />
    public Task<T> RunWithProgressAsync<T>(string message, Func<Task<T>> work) =>
        dialogService.RunWithLoadingAsync(LicensePackageTexts.Translate(message), work);

    /// <inheritdoc />
    public Task<bool> ConfirmAsync(string title, string message, bool isDestructive) =>
        dialogService.Confirm.Handle(
            new ConfirmationRequest(
                LicensePackageTexts.Translate(title),
                LicensePackageTexts.Translate(message),
                isDestructive));

    /// <inheritdoc />
    public Task OpenUrlAsync(Uri url) => dialogService.OpenUrl.Handle(url);
}
