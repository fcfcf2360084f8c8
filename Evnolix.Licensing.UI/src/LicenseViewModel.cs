/*
 * Backs a license dialog by exposing license details as bindable properties and commands that call
 * the license manager. Nothing loads until Activate is called: it runs LoadCommand once and
 * reloads on every StatusChanged notification, and disposing its result disposes both
 * subscriptions. Activate, Refresh and Deactivate each run their manager call inside the host's
 * modal progress dialog, then ApplyResult copies the returned details and error text into
 * properties. Deactivate asks the user first and does nothing if they decline. Every displayed
 * license field is written only through Apply, so each load or operation replaces all of them
 * together.
 */
using Evnolix.Licensing;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace Evnolix.Licensing.UI;

/// <summary>
/// Drives the license dialog: the current <see cref="LicenseState"/> and the
/// Activate / Refresh / Deactivate actions. Independent of the host application — all host
/// behavior is supplied through <see cref="ILicenseDialogs"/>.
/// </summary>
public sealed class LicenseViewModel : ReactiveObject
{
    private readonly ILicenseManager _licenseManager;
    private readonly ILicenseDialogs _dialogs;

    private LicenseState _state;
    private bool _isLicensed;
    private bool _hasLicense;
    private string _maskedKey;
    private string _plan;
    private string _customerEmail;
    private string _subscriptionEndsAtText;
    private string _lastValidatedAtText;
    private string _statusMessage;
    private string _errorMessage;
    private string _licenseKeyInput = string.Empty;
    private string _statusText = string.Empty;

    public LicenseViewModel(ILicenseManager licenseManager, ILicenseDialogs dialogs)
    {
        _licenseManager = licenseManager;
        _dialogs = dialogs;

        // Emits false while the key input is null, empty or whitespace, so ActivateCommand stays
        // disabled until real text is typed; an input of "   " keeps it disabled.
        var canActivate = this.WhenAnyValue(x => x.LicenseKeyInput, key => !string.IsNullOrWhiteSpace(key));

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        ActivateCommand = ReactiveCommand.CreateFromTask(ActivateAsync, canActivate);
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        DeactivateCommand = ReactiveCommand.CreateFromTask(DeactivateAsync);
        // PurchaseUrl is read each time the command runs, not once at construction.
        BuyCommand = ReactiveCommand.CreateFromTask(() => _dialogs.OpenUrlAsync(_licenseManager.PurchaseUrl));
    }

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ActivateCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> RefreshCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> DeactivateCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> BuyCommand { get; }

    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => this.RaiseAndSetIfChanged(ref _licenseKeyInput, value);
    }

    public LicenseState State
    {
        get => _state;
        private set => this.RaiseAndSetIfChanged(ref _state, value);
    }

    public bool IsLicensed
    {
        get => _isLicensed;
        private set => this.RaiseAndSetIfChanged(ref _isLicensed, value);
    }

    public bool HasLicense
    {
        get => _hasLicense;
        private set => this.RaiseAndSetIfChanged(ref _hasLicense, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    public string MaskedKey
    {
        get => _maskedKey;
        private set => this.RaiseAndSetIfChanged(ref _maskedKey, value);
    }

    public string Plan
    {
        get => _plan;
        private set => this.RaiseAndSetIfChanged(ref _plan, value);
    }

    public string CustomerEmail
    {
        get => _customerEmail;
        private set => this.RaiseAndSetIfChanged(ref _customerEmail, value);
    }

    public string SubscriptionEndsAtText
    {
        get => _subscriptionEndsAtText;
        private set => this.RaiseAndSetIfChanged(ref _subscriptionEndsAtText, value);
    }

    public string LastValidatedAtText
    {
        get => _lastValidatedAtText;
        private set => this.RaiseAndSetIfChanged(ref _lastValidatedAtText, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    /// <summary>
    /// Runs the initial load and keeps the display in sync with any later license change.
    /// Dispose when the dialog closes.
    /// </summary>
    public IDisposable Activate()
    {
        // Execute only starts the load when subscribed to, so this Subscribe is what triggers the
        // first load.
        var loadRegistration = LoadCommand.Execute().Subscribe();

        // Notifications are moved to the main-thread scheduler before reloading, so the property
        // changes raised by Apply happen on the UI thread.
        var statusRegistration = _licenseManager.StatusChanged
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(
                _ => LoadCommand.Execute().Subscribe());

        // Disposes the initial load subscription first, then the StatusChanged subscription.
        return new CompositeSubscription(loadRegistration, statusRegistration);
    }

    /// <summary>
    /// Receives its cancellation token from the command, then hands the fetched details to Apply,
    /// which overwrites every displayed field.
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken)
        => Apply(await _licenseManager.GetDetailsAsync(cancellationToken));

    private async Task ActivateAsync()
    {
        // The key is read when the lambda runs inside the progress dialog, and
        // CancellationToken.None means the call cannot be cancelled from this class.
        var result = await _dialogs.RunWithProgressAsync(
            "Activating license…",
            () => _licenseManager.ActivateAsync(LicenseKeyInput, CancellationToken.None));

        ApplyResult(result);

        // The input is cleared only on success, so after a failed activation the typed key stays
        // in place to be corrected.
        if (result.Succeeded)
        {
            LicenseKeyInput = string.Empty;
        }
    }

    private async Task RefreshAsync()
    {
        var result = await _dialogs.RunWithProgressAsync(
            "Checking license…",
            () => _licenseManager.RefreshAsync(CancellationToken.None));

        ApplyResult(result);
    }

    private async Task DeactivateAsync()
    {
        var confirmed = await _dialogs.ConfirmAsync(
            title: "Deactivate license",
            message: "Deactivate the license on this computer? You can then activate it on another computer.",
            isDestructive: true);

        // Declining returns before any manager call, leaving the state and ErrorMessage unchanged.
        if (!confirmed)
        {
            return;
        }

        var result = await _dialogs.RunWithProgressAsync(
            "Deactivating license…",
            () => _licenseManager.DeactivateAsync(CancellationToken.None));

        ApplyResult(result);
    }

    /// <summary>
    /// ErrorMessage is assigned on every result, so an error left over from an earlier operation is
    /// replaced by whatever this result carries.
    /// </summary>
    private void ApplyResult(LicenseOperationResult result)
    {
        Apply(result.Details);
        ErrorMessage = result.ErrorMessage;
    }

    private void Apply(LicenseDetails details)
    {
        State = details.State;
        // Only Active counts as licensed. ValidationRequired and Inactive can still have a license, which
        // HasLicense reports separately.
        IsLicensed = details.State == LicenseState.Active;
        HasLicense = details.HasLicense;
        // Any state not listed, such as the default enum value, falls through to "Free version".
        StatusText = details.State switch
        {
            LicenseState.Active => "Active",
            LicenseState.Expired => "Expired",
            LicenseState.ValidationRequired => "Needs online check",
            LicenseState.Inactive => "Inactive",
            _ => "Free version"
        };
        MaskedKey = details.MaskedKey;
        Plan = details.Plan;
        CustomerEmail = details.CustomerEmail;
        SubscriptionEndsAtText = FormatDate(details.SubscriptionEndsAt);
        LastValidatedAtText = FormatDate(details.LastValidatedAt);
        StatusMessage = details.Message;
    }

    /// <summary>
    /// A null date gives null; otherwise the value is converted to local time and formatted with
    /// the current culture's "g" short date and time pattern.
    /// </summary>
    private static string? FormatDate(DateTimeOffset? value)
        => value?.ToLocalTime().ToString("g");

    /// <summary>Disposes a fixed set of subscriptions when this object is disposed.</summary>
    private sealed class CompositeSubscription : IDisposable
    {
        /// <summary>
        /// Holds the array that was passed in, and Dispose walks it in order.
        /// </summary>
        private readonly IDisposable[] _subscriptions;

        public CompositeSubscription(params IDisposable[] subscriptions)
        {
            _subscriptions = subscriptions;
        }

        public void Dispose()
        {
            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
        }
    }
}
