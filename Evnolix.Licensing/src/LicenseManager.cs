/*
 * Coordinates a locally stored license with a license server and a token verifier. Activation,
 * refresh and deactivation run one at a time behind a semaphore. Each calls the server, then
 * saves, clears or deletes the stored license and broadcasts the new status through StatusChanged.
 * Reading details only loads and evaluates the stored token offline, but may also start a detached
 * refresh when the license looks stale or is not Active. IsAcceptableToken applies Evaluate's
 * claim check, stricter, before any server token is saved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evnolix.Licensing.Identity;
using Evnolix.Licensing.Persistence;
using Evnolix.Licensing.Server;
using Evnolix.Licensing.Tokens;

namespace Evnolix.Licensing;

public sealed class LicenseManager : ILicenseManager, ILicenseStatusProvider
{
    /// <summary>
    /// Throttle for detached refreshes, separate from RevalidationInterval: it limits how often a
    /// read may start one, not when a license becomes due.
    /// </summary>
    private static readonly TimeSpan MinBackgroundRevalidationInterval = TimeSpan.FromHours(1);

    private readonly ILicenseRepository _repository;
    private readonly ILicenseServerClient _serverClient;
    private readonly ILicenseTokenVerifier _tokenVerifier;
    private readonly IClientIdentityProvider _clientIdentity;
    private readonly LicensingOptions _options;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Allows one server operation at a time, so activation, refresh and deactivation never
    /// interleave their read, server call and save. WaitAsync sits before each try, so a cancelled
    /// wait never reaches the Release in finally.
    /// </summary>
    private readonly SemaphoreSlim _serverOperationGate = new(1, 1);
    private readonly StatusBroadcaster<LicenseStatus> _statusChanged = new();

    /// <summary>
    /// UtcTicks of the last detached refresh start, 0 meaning none yet; read and swapped with
    /// Interlocked because concurrent status reads can race on it.
    /// </summary>
    private long _lastBackgroundRevalidationTicks;

    public LicenseManager(
        ILicenseRepository repository,
        ILicenseServerClient serverClient,
        ILicenseTokenVerifier tokenVerifier,
        IClientIdentityProvider clientIdentity,
        LicensingOptions options,
        TimeProvider timeProvider)
    {
        _repository = repository;
        _serverClient = serverClient;
        _tokenVerifier = tokenVerifier;
        _clientIdentity = clientIdentity;
        _options = options;
        _timeProvider = timeProvider;
    }

    public IObservable<LicenseStatus> StatusChanged => _statusChanged;

    public Uri? PurchaseUrl => _options.PurchaseUrl;

    /// <summary>Raised when a background (auto) revalidation fails; there is no caller to surface the failure to.</summary>
    public event EventHandler<Exception>? BackgroundRevalidationFailed;

    /// <summary>
    /// Goes through GetDetailsAsync, so a plain status read can also schedule a background refresh.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken) =>
        (await GetDetailsAsync(cancellationToken)).ToStatus();

    public async Task<LicenseDetails> GetDetailsAsync(CancellationToken cancellationToken)
    {
        // Evaluation here is offline: it uses the stored token only, with no server call and
        // without taking the gate.
        var license = await _repository.GetAsync(cancellationToken);

        var details = Evaluate(license);
        StartBackgroundRevalidationIfDue(license, details.State);

        return details;
    }

    public async Task<LicenseOperationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        // A malformed key never reaches the server; the returned details describe whatever license
        // is already stored.
        if (!LicenseKey.TryCreate(licenseKey, out var key))
        {
            var current = await GetDetailsAsync(cancellationToken);
            return LicenseOperationResult.Failure("Enter a valid license key.", current);
        }

        await _serverOperationGate.WaitAsync(cancellationToken);

        try
        {
            var result = await _serverClient.ActivateAsync(BuildRequest(key), cancellationToken);

            if (result.Outcome is not LicenseServerOutcome.Success)
            {
                // Do not overwrite a previously saved valid license when this attempt fails.
                var message = DescribeError(result);
                var current = await _repository.GetAsync(cancellationToken);

                return LicenseOperationResult.Failure(message, Evaluate(current));
            }

            // The token must verify and evaluate as Active for this key, this machine and the
            // current time before anything is saved.
            if (!IsAcceptableToken(key, result.Token))
            {
                // Cryptographic verification is what prevents a modified local file from granting access.
                var current = await _repository.GetAsync(cancellationToken);
                return LicenseOperationResult.Failure("The license server returned an invalid response.", Evaluate(current));
            }

            // Only a token that passed IsAcceptableToken is stored; LastValidatedAt starts the
            // RevalidationInterval clock that StartBackgroundRevalidationIfDue checks.
            var license = new StoredLicense
            {
                Key = key,
                Token = result.Token,
                LastValidatedAt = _timeProvider.GetUtcNow()
            };

            await _repository.SaveAsync(license, cancellationToken);

            // Publish re-evaluates the saved license, broadcasts its status and returns the
            // details for the result.
            return LicenseOperationResult.Success(Publish(license));
        }
        finally
        {
            _serverOperationGate.Release();
        }
    }

    public async Task<LicenseOperationResult> RefreshAsync(CancellationToken cancellationToken)
    {
        await _serverOperationGate.WaitAsync(cancellationToken);

        try
        {
            var license = await _repository.GetAsync(cancellationToken);

            // With nothing stored there is nothing to validate, and this counts as success with
            // empty details.
            if (license is null)
            {
                return LicenseOperationResult.Success(LicenseDetails.None);
            }

            var result = await _serverClient.ValidateAsync(BuildRequest(license.Key), cancellationToken);

            switch (result.Outcome)
            {
                case LicenseServerOutcome.Success:
                    if (!IsAcceptableToken(license.Key, result.Token))
                    {
                        return LicenseOperationResult.Failure(
                            "The license server returned an invalid response.",
                            Evaluate(license));
                    }

                    // Mutates the loaded license in place and then saves it; clearing
                    // RejectionMessage drops any reason left by an earlier rejection.
                    license.Token = result.Token;
                    license.LastValidatedAt = _timeProvider.GetUtcNow();
                    license.RejectionMessage = null;
                    await _repository.SaveAsync(license, cancellationToken);

                    return LicenseOperationResult.Success(Publish(license));

                case LicenseServerOutcome.Rejected:
                    // Definitive: wipe the saved evidence so an offline session cannot resurrect a cancelled
                    // license, and remember why, so the next (offline) launch explains the lockout instead of
                    // pretending to absorb the outage.
                    var rejection = DescribeError(result);
                    license.Token = null;
                    license.RejectionMessage = rejection;
                    await _repository.SaveAsync(license, cancellationToken);

                    // Evaluate sees the null token and reports Inactive with the rejection text as
                    // its message.
                    return LicenseOperationResult.Failure(rejection, Publish(license));

                default:
                    // Any other outcome, such as Unreachable, leaves the stored license and token
                    // as they were, so an outage neither saves nor removes anything and nothing is
                    // broadcast.
                    return LicenseOperationResult.Failure(DescribeError(result), Evaluate(license));
            }
        }
        finally
        {
            _serverOperationGate.Release();
        }
    }

    public async Task<LicenseOperationResult> DeactivateAsync(CancellationToken cancellationToken)
    {
        await _serverOperationGate.WaitAsync(cancellationToken);

        try
        {
            var license = await _repository.GetAsync(cancellationToken);

            if (license is null)
            {
                return LicenseOperationResult.Success(LicenseDetails.None);
            }

            var result = await _serverClient.DeactivateAsync(BuildRequest(license.Key), cancellationToken);

            // Any outcome other than Unreachable, including a rejection, goes on to delete the
            // license locally.
            if (result.Outcome is LicenseServerOutcome.Unreachable)
            {
                return LicenseOperationResult.Failure(
                    DescribeError(result) + " The license was not deactivated.",
                    Evaluate(license));
            }

            await _repository.DeleteAsync(cancellationToken);
            // Deletion is broadcast directly, since no stored license is left for Publish to
            // evaluate.
            _statusChanged.Publish(LicenseStatus.Unlicensed);

            return LicenseOperationResult.Success(LicenseDetails.None);
        }
        finally
        {
            _serverOperationGate.Release();
        }
    }

    /// <summary>
    /// Checks here report a state rather than refusing the token, so an expired, stale or
    /// other-machine token still yields details with its claims and an explanatory message.
    /// </summary>
    private LicenseDetails Evaluate(StoredLicense? license)
    {
        if (license is null)
        {
            return LicenseDetails.None;
        }

        // A token cleared by a rejection, or one that fails verification, leaves the license
        // Inactive.
        if (license.Token is null || !_tokenVerifier.TryVerify(license.Token, out var claims))
        {
            return new LicenseDetails(
                LicenseState.Inactive,
                license.Key.Masked,
                Plan: null,
                CustomerEmail: null,
                SubscriptionEndsAt: null,
                ValidUntil: null,
                license.LastValidatedAt,
                // A definitively rejected refresh keeps a recorded reason so the next launch says why instead of
                // reverting to the generic "please activate again".
                license.RejectionMessage ?? "The license has to be activated again.");
        }

        // The claims decide the state from the stored key, this machine's id and the current time.
        var state = claims.Evaluate(license.Key, _clientIdentity.MachineId, _timeProvider.GetUtcNow());

        // Active, and any state not listed, carries no message.
        var message = state switch
        {
            LicenseState.Expired => "The subscription has ended. Renew it to keep using the full version.",
            LicenseState.ValidationRequired => "The license could not be confirmed online for too long. Connect to the internet and press Refresh.",
            LicenseState.Inactive => "This license was activated on a different computer.",
            _ => null
        };

        return new LicenseDetails(
            state,
            license.Key.Masked,
            claims.Plan,
            claims.CustomerEmail,
            claims.SubscriptionEndsAt,
            claims.ValidUntil,
            license.LastValidatedAt,
            message);
    }

    /// <summary>
    /// Stricter than Evaluate: only Active is accepted, so a verified token for another machine or
    /// an ended subscription is never stored.
    /// </summary>
    private bool IsAcceptableToken(LicenseKey licenseKey, string? token) =>
        token is not null
        && _tokenVerifier.TryVerify(token, out var claims)
        && claims.Evaluate(licenseKey, _clientIdentity.MachineId, _timeProvider.GetUtcNow()) is LicenseState.Active;

    /// <summary>
    /// Called only after a save, so subscribers hear about changes the repository now holds.
    /// </summary>
    private LicenseDetails Publish(StoredLicense license)
    {
        var details = Evaluate(license);
        _statusChanged.Publish(details.ToStatus());

        return details;
    }

    /// <summary>
    /// Runs on every details read; most calls return early, and at most one caller per throttle
    /// window starts a refresh.
    /// </summary>
    private void StartBackgroundRevalidationIfDue(StoredLicense? license, LicenseState state)
    {
        if (license is null)
        {
            return;
        }

        var now = _timeProvider.GetUtcNow();

        // Revalidate after the interval while cancellation may exist, and keep retrying when the token is stale.
        var dueForValidation = state is not LicenseState.Active
            || license.LastValidatedAt is not { } lastValidatedAt
            || now - lastValidatedAt >= _options.RevalidationInterval;

        // Example: if RevalidationInterval were 24 hours, an Active license validated 30 hours ago
        // is due and one validated 2 hours ago is not, while any non-Active state or a missing
        // LastValidatedAt is always due.
        if (!dueForValidation)
        {
            return;
        }

        // lastTicks is 0 until the first attempt, so the first due read always passes the
        // throttle.
        var lastTicks = Interlocked.Read(ref _lastBackgroundRevalidationTicks);

        // At most one background attempt per hour, so a non-Active state does not call the server
        // on every status read. Example: started at 10:00, skipped at 10:30, allowed again at
        // 11:00.
        if (lastTicks != 0 && now.UtcTicks - lastTicks < MinBackgroundRevalidationInterval.Ticks)
        {
            return;
        }

        // Claims the slot only if no other thread changed the timestamp since it was read; a
        // losing racer returns, so concurrent reads start a single refresh. The timestamp is set
        // before the refresh runs, so a failed attempt still counts toward the hour.
        if (Interlocked.CompareExchange(ref _lastBackgroundRevalidationTicks, now.UtcTicks, lastTicks) != lastTicks)
        {
            return;
        }

        // Fire-and-forget: the caller's read is not delayed, and RefreshAsync waits on the same
        // gate as user operations. A Failure result is discarded; only a thrown exception reaches
        // BackgroundRevalidationFailed.
        _ = Task.Run(async () =>
        {
            try
            {
                await RefreshAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                // A transient failure must not surface as an unhandled task exception. This revalidation is
                // detached (no awaiter), so the failure is reported through the event instead.
                BackgroundRevalidationFailed?.Invoke(this, exception);
            }
        });
    }

    /// <summary>
    /// Every server call carries the key's full value, not the masked form, plus this client's
    /// identity and the configured product.
    /// </summary>
    private LicenseServerRequest BuildRequest(LicenseKey licenseKey) =>
        new(
            licenseKey.Value,
            _clientIdentity.MachineId,
            _clientIdentity.MachineName,
            _clientIdentity.AppVersion,
            _clientIdentity.Platform,
            _options.ProductId);

    private static string DescribeError(LicenseServerResult result)
    {
        if (result.Outcome is LicenseServerOutcome.Unreachable)
        {
            // Example: with a null ErrorMessage the concatenation leaves the sentence with a
            // trailing space, which TrimEnd removes.
            return ("Could not reach the license server. " + result.ErrorMessage).TrimEnd();
        }

        // Known error codes get fixed wording; an unknown code uses the server's ErrorMessage, or,
        // when that is null, a generic sentence naming the code.
        return result.ErrorCode switch
        {
            "invalid_license_key" => "This license key is not valid.",
            "subscription_inactive" => "The subscription for this license is not active.",
            "activation_limit_reached" => "This license is already activated on the maximum number of computers. Deactivate it on another computer first.",
            "machine_not_activated" => "This license is not activated on this computer.",
            "rate_limited" => "Too many attempts. Try again in a few minutes.",
            _ => result.ErrorMessage ?? "The license server rejected the request (" + result.ErrorCode + ")."
        };
    }

}
