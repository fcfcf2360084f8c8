/*
 * Backs the form that adds or edits one storage connection. The constructor sets up reactive
 * subscriptions that re-raise computed display properties whenever Provider, an auth mode, FTP
 * encryption, the WebDAV preset or an encryption setting changes. It also registers validation
 * rules keyed by property name. On each activation LoadAsync reads the license entitlements and,
 * for an existing id, copies the stored connection into the fields. Save, rclone export,
 * connection test and bucket listing each build a BucketConnectionDraft through CurrentDraft,
 * which fills only the fields of the selected provider family, and hand it to
 * BucketConnectionsInteractor. A shared test version counter is bumped by every change to a tested
 * property, so results from tests that finish after the form changed are dropped.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq.Expressions;
using Avalonia.Controls;
using Evnolix.Licensing;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Application.DTO;
using S3BucketClient.Modules.Connections.Application.Interactors;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Entities;
using S3BucketClient.Modules.Connections.Domain.Services;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

/// <summary>
/// Routable, activatable editor for one connection. Activation triggers loading, and HostScreen's
/// router is used to navigate back after a successful save or a cancel.
/// </summary>
public class ConnectionEditViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    /// <summary>
    /// Null for a new connection. IsNew and LoadAsync branch on it, and it is passed as the first
    /// argument of every draft built by BaseDraft.
    /// </summary>
    private readonly BucketConnectionId? _connectionId;
    private readonly BucketConnectionsInteractor _connectionsInteractor;
    private readonly IConnectionTester _connectionTester;
    private readonly IBucketLister _bucketLister;
    /// <summary>
    /// Optional. When present, it is attached to each prepared test request as TrustPrompt;
    /// otherwise TrustPrompt is set to null.
    /// </summary>
    private readonly IServerTrustPrompt? _trustPrompt;
    /// <summary>
    /// Optional. Without it LoadAsync leaves CanCreateEncryption at its default of true, so the
    /// license rule never blocks a new encrypted setup.
    /// </summary>
    private readonly ILicenseEntitlements<LicenseFeatures>? _licenseEntitlements;
    private readonly ObservableAsPropertyHelper<bool> _isServiceUrlRequired;
    private readonly ObservableAsPropertyHelper<string> _serviceUrlPlaceholder;
    private readonly ObservableAsPropertyHelper<string> _regionPlaceholder;
    private readonly ObservableAsPropertyHelper<bool> _isTesting;
    private readonly ObservableAsPropertyHelper<bool> _isListingBuckets;
    /// <summary>
    /// Kind of secret the saved connection holds, taken from BucketConnectionsInteractor.SecretKind
    /// during load. It is compared with CurrentSecretKind, so a stored secret only counts for the
    /// auth mode it belongs to. It stays null for new connections, which makes
    /// HasUsableStoredSecret false.
    /// </summary>
    private string? _storedSecretKind;
    /// <summary>
    /// Suffix of the saved encryption setup, read during load and passed unchanged into every
    /// EncryptionDraft. It is null for new connections or for connections without encryption.
    /// </summary>
    private string? _encryptionSuffix;
    /// <summary>
    /// True only while LoadAsync applies stored values. It stops the Provider subscription from
    /// resetting ForcePathStyle to the provider default in the middle of a load.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Incremented by every change to a tested property and by each test start. TestConnectionAsync
    /// keeps its own copy and publishes a result only if the two still match.
    /// </summary>
    private int _testVersion;

    // A change to any of these makes an earlier test result stale.
    private static readonly HashSet<string> TestedProperties =
    [
        nameof(Provider), nameof(ServiceUrl), nameof(Region), nameof(BucketName), nameof(RootPrefix), nameof(ForcePathStyle),
        nameof(UseAccessKey), nameof(AccessKeyId), nameof(SecretAccessKey), nameof(ProjectId),
        nameof(AzureAccountName), nameof(AzureAuthMode), nameof(AzureSecret),
        nameof(Host), nameof(Port), nameof(UserName), nameof(RootPath),
        nameof(SftpAuthMode), nameof(PrivateKeyPath), nameof(ServerSecret), nameof(FtpEncryption), nameof(FtpPassiveMode),
        nameof(EncryptionChoice), nameof(EncryptionPassword), nameof(UseEncryptionSalt), nameof(EncryptionSalt),
        nameof(NameMode), nameof(NameEncoding), nameof(EncryptDirectoryNames)
    ];

    public ConnectionEditViewModel(
        IScreen hostScreen,
        BucketConnectionId? connectionId,
        BucketConnectionsInteractor connectionsInteractor,
        IConnectionTester connectionTester,
        IBucketLister bucketLister,
        IServerTrustPrompt? trustPrompt = null,
        ILicenseEntitlements<LicenseFeatures>? licenseEntitlements = null)
    {
        _licenseEntitlements = licenseEntitlements;
        HostScreen = hostScreen;
        _connectionId = connectionId;
        _connectionsInteractor = connectionsInteractor;
        _connectionTester = connectionTester;
        _bucketLister = bucketLister;
        _trustPrompt = trustPrompt;
        // HasBucketOptions is computed from the collection's count and has no notification of its
        // own. Every Add or Clear therefore has to raise it so the binding updates.
        BucketOptions.CollectionChanged += (_, _) => this.RaisePropertyChanged(nameof(HasBucketOptions));

        // Re-evaluated on every Provider change. It also feeds the "service URL required" rule
        // further down, which watches IsServiceUrlRequired through WhenAnyValue.
        _isServiceUrlRequired = this.WhenAnyValue(connection => connection.Provider)
            .Select(StorageProviderPresets.RequiresServiceUrl)
            .ToProperty(this, nameof(IsServiceUrlRequired));

        // The WebDAV hint depends on the selected preset, so that is watched too.
        _serviceUrlPlaceholder = this
            .WhenAnyValue(connection => connection.Provider, connection => connection.WebDavPreset,
                (provider, _) => ServiceUrlHint(provider))
            .ToProperty(this, nameof(ServiceUrlPlaceholder));

        // Puts the provider's default region into the first slot of the localized format string.
        // The placeholder therefore changes with each provider selection.
        _regionPlaceholder = this.WhenAnyValue(connection => connection.Provider)
            .Select(provider => string.Format(Resources.Strings.RegionPlaceholder,
                StorageProviderPresets.DefaultRegion(provider)))
            .ToProperty(this, nameof(RegionPlaceholder));

        // WhenAnyValue emits the current value at once on subscription, so this also runs during
        // construction with the initial Provider. That first run sets ForcePathStyle to that
        // provider's default and starts with empty bucket options.
        this.WhenAnyValue(connection => connection.Provider)
            .Subscribe(provider =>
            {
                if (!_isLoading)
                {
                    // A provider picked by the user resets path style to the new provider's
                    // default. During loading this is skipped, and LoadAsync assigns the stored
                    // path style itself after Provider.
                    ForcePathStyle = StorageProviderPresets.DefaultForcePathStyle(provider);
                }

                // Bucket names are not comparable across providers, and a stale
                // error from a different provider's listing attempt must not
                // linger against the newly selected one.
                BucketOptions.Clear();
                BucketListError = null;

                // All these getters are computed from Provider (directly or through the auth
                // modes) and raise nothing themselves. Each one must be listed here, or its
                // binding keeps showing the previous provider's value.
                foreach (var property in new[]
                {
                    nameof(IsAzure), nameof(IsGoogleCloudStorage), nameof(IsS3Compatible),
                    nameof(ShowRegion), nameof(ShowPathStyle), nameof(SelectedProvider),
                    nameof(BucketTitle), nameof(BucketPlaceholder), nameof(BucketHelp),
                    nameof(IsAzureSecretVisible), nameof(SecretPlaceholder), nameof(AzureSecretPlaceholder), nameof(HasUsableStoredSecret),
                    nameof(IsAzureAccountRequired),
                    nameof(IsFileServer), nameof(IsObjectStorage), nameof(IsSftp), nameof(IsFtp), nameof(IsWebDav),
                    nameof(UsesHost), nameof(PortPlaceholder), nameof(ServerSecretPlaceholder), nameof(IsServerSecretVisible),
                    nameof(IsUnencrypted), nameof(IsPrivateKey), nameof(UserNamePlaceholder),
                    nameof(RootPathHelp), nameof(WebDavHelp), nameof(ServerSecretHelp)
                })
                {
                    this.RaisePropertyChanged(property);
                }
            });

        // Changing the Azure auth mode changes which secret kind is expected.
        // HasUsableStoredSecret, the placeholders, the help text and the account requirement are
        // therefore re-raised together.
        this.WhenAnyValue(connection => connection.AzureAuthMode)
            .Subscribe(_ =>
            {
                foreach (var property in new[]
                {
                    nameof(SelectedAzureAuthMode), nameof(IsAzureSecretVisible), nameof(AzureSecretPlaceholder),
                    nameof(AzureSecretHelp), nameof(HasUsableStoredSecret),
                    nameof(IsAzureAccountRequired), nameof(AzureAccountPlaceholder)
                })
                {
                    this.RaisePropertyChanged(property);
                }
            });

        // Switching between password and key auth changes IsPrivateKey, the secret box's label and
        // visibility, and whether a stored secret of the other kind still counts.
        this.WhenAnyValue(connection => connection.SftpAuthMode)
            .Subscribe(_ =>
            {
                foreach (var property in new[]
                {
                    nameof(SelectedSftpAuthMode), nameof(IsPrivateKey),
                    nameof(ServerSecretPlaceholder), nameof(IsServerSecretVisible), nameof(HasUsableStoredSecret),
                    nameof(ServerSecretHelp)
                })
                {
                    this.RaisePropertyChanged(property);
                }
            });

        // FileServers.DefaultPort takes the FTP encryption mode, so the port placeholder is
        // re-raised along with the unencrypted warning flag.
        this.WhenAnyValue(connection => connection.FtpEncryption)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(SelectedFtpEncryption));
                this.RaisePropertyChanged(nameof(PortPlaceholder));
                this.RaisePropertyChanged(nameof(IsUnencrypted));
            });

        this.WhenAnyValue(connection => connection.ServiceUrl)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(IsUnencrypted)));

        // Anonymous users need no password; the help text must not still nag
        // about one the moment "anonymous" is typed.
        this.WhenAnyValue(connection => connection.UserName)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(IsServerSecretVisible));
                this.RaisePropertyChanged(nameof(ServerSecretHelp));
            });

        // WebDavHelp is read from the selected preset option, so it and the preset combo box
        // selection are refreshed whenever the preset changes.
        this.WhenAnyValue(connection => connection.WebDavPreset)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(SelectedWebDavPreset));
                this.RaisePropertyChanged(nameof(ServiceUrlPlaceholder));
                this.RaisePropertyChanged(nameof(WebDavHelp));
            });

        // Host has two rules. This one requires a value for host-based providers, and the next one
        // rejects a malformed value. A blank host fails only this one, so a single message shows
        // at a time.
        ValidationRule(
            nameof(Host),
            this.WhenAnyValue(connection => connection.Host, connection => connection.Provider,
                (host, provider) => !StorageProviderPresets.UsesHost(provider) || !string.IsNullOrWhiteSpace(host)),
            Resources.Strings.HostRequired);
        ValidationRule(
            nameof(Host),
            this.WhenAnyValue(connection => connection.Host, connection => connection.Provider,
                (host, provider) => !StorageProviderPresets.UsesHost(provider) || string.IsNullOrWhiteSpace(host)
                                    || StorageProviderPresets.IsValidHost(host)),
            Resources.Strings.HostInvalidShort);
        // A blank port passes and means the provider default. Text such as "abc", "-1" or "70000"
        // fails TryParsePort and shows PortInvalid.
        ValidationRule(
            nameof(Port),
            this.WhenAnyValue(connection => connection.Port, connection => connection.Provider,
                (port, provider) => !StorageProviderPresets.UsesHost(provider) || TryParsePort(port, out _)),
            Resources.Strings.PortInvalid);
        // Only SFTP requires a user name here. FTP and WebDAV accept an empty one, which then
        // changes whether a password is required.
        ValidationRule(
            nameof(UserName),
            this.WhenAnyValue(connection => connection.UserName, connection => connection.Provider,
                (user, provider) => provider != StorageProvider.Sftp || !string.IsNullOrWhiteSpace(user)),
            Resources.Strings.UserRequired);
        // The key file path is required only for SFTP in private-key mode. Password-mode SFTP and
        // every other provider pass regardless of the path.
        ValidationRule(
            nameof(PrivateKeyPath),
            this.WhenAnyValue(
                connection => connection.PrivateKeyPath, connection => connection.Provider, connection => connection.SftpAuthMode,
                (keyPath, provider, mode) => provider != StorageProvider.Sftp || mode != SftpAuthMode.PrivateKey
                                             || !string.IsNullOrWhiteSpace(keyPath)),
            Resources.Strings.PrivateKeyRequired);

        // The lambda reads RequiresServerPassword and HasUsableStoredSecret from the view model
        // itself. SftpAuthMode, UserName and HasStoredSecret are listed only so that their changes
        // re-run the rule. A stored secret of the matching kind satisfies it with an empty box.
        ValidationRule(
            nameof(ServerSecret),
            this.WhenAnyValue(
                connection => connection.ServerSecret, connection => connection.Provider, connection => connection.SftpAuthMode,
                connection => connection.UserName, connection => connection.HasStoredSecret,
                (secret, provider, _, _, _) => !StorageProviderPresets.IsFileServer(provider)
                                            || !RequiresServerPassword || HasUsableStoredSecret
                                            || !string.IsNullOrEmpty(secret)),
            Resources.Strings.PasswordRequired);

        // Only a non-blank WebDAV URL is checked for form here. Other providers skip this check,
        // though the general absolute-URI rule below still applies to them.
        ValidationRule(
            nameof(ServiceUrl),
            this.WhenAnyValue(connection => connection.ServiceUrl, connection => connection.Provider,
                (url, provider) => provider != StorageProvider.WebDav || string.IsNullOrWhiteSpace(url)
                                   || StorageProviderPresets.IsValidWebDavUrl(url)),
            Resources.Strings.WebDavUrlInvalidShort);

        // The name is required for every provider. Whitespace-only input fails, and BaseDraft
        // trims the name before saving.
        ValidationRule(
            nameof(Name),
            this.WhenAnyValue(connection => connection.Name, name => !string.IsNullOrWhiteSpace(name)),
            Resources.Strings.NameRequired);

        // Encryption choice drives several computed properties at once: whether the section is
        // shown, whether the new-setup fields appear, the password placeholder and the license
        // hint.
        this.WhenAnyValue(connection => connection.EncryptionChoice)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(SelectedEncryptionChoice));
                this.RaisePropertyChanged(nameof(IsEncryptionEnabled));
                this.RaisePropertyChanged(nameof(IsNewEncryption));
                this.RaisePropertyChanged(nameof(EncryptionPasswordPlaceholder));
                this.RaisePropertyChanged(nameof(ShowEncryptionLicenseHint));
            });
        // EncryptsNames depends only on NameMode, so it is raised together with the combo box
        // selection.
        this.WhenAnyValue(connection => connection.NameMode)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(SelectedNameMode));
                this.RaisePropertyChanged(nameof(EncryptsNames));
            });
        this.WhenAnyValue(connection => connection.NameEncoding)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(SelectedNameEncoding)));

        // CanCreateEncryption changes once LoadAsync has read the license. The hint must then
        // refresh even though EncryptionChoice itself did not change.
        this.WhenAnyValue(connection => connection.CanCreateEncryption)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(ShowEncryptionLicenseHint)));

        // An empty password passes when encryption is off, or for existing encryption when the
        // password is not remembered or one is already stored. For example, Existing with Remember
        // on and a stored password passes with an empty box, while New with an empty box always
        // fails.
        ValidationRule(
            nameof(EncryptionPassword),
            this.WhenAnyValue(
                connection => connection.EncryptionChoice, connection => connection.EncryptionPassword,
                connection => connection.RememberEncryptionPassword, connection => connection.HasStoredEncryptionPassword,
                (choice, password, remember, stored) => choice == EncryptionChoice.None
                                                        || !string.IsNullOrEmpty(password)
                                                        || (choice == EncryptionChoice.Existing && (!remember || stored))),
            Resources.Strings.EncryptionPasswordRequired);

        // Only a new setup asks for the password twice. The comparison is ordinal, so "Secret" and
        // "secret" count as different.
        ValidationRule(
            nameof(EncryptionPasswordRepeat),
            this.WhenAnyValue(
                connection => connection.EncryptionChoice, connection => connection.EncryptionPassword,
                connection => connection.EncryptionPasswordRepeat,
                (choice, password, repeat) => choice != EncryptionChoice.New
                                              || string.Equals(password, repeat, StringComparison.Ordinal)),
            Resources.Strings.EncryptionPasswordsDiffer);

        // Same pattern as the password rule, applied to the salt. An empty salt is acceptable when
        // encryption is off, when salt is not used, or for an existing setup that is not
        // remembered or already has a stored salt.
        ValidationRule(
            nameof(EncryptionSalt),
            this.WhenAnyValue(
                connection => connection.EncryptionChoice, connection => connection.UseEncryptionSalt,
                connection => connection.EncryptionSalt, connection => connection.RememberEncryptionPassword,
                connection => connection.HasStoredEncryptionSalt,
                (choice, useSalt, salt, remember, stored) => choice == EncryptionChoice.None
                                                             || !useSalt || !string.IsNullOrEmpty(salt)
                                                             || (choice == EncryptionChoice.Existing && (!remember || stored))),
            Resources.Strings.EncryptionSaltRequired);

        // Creating a new encrypted setup requires the acknowledgement checkbox. Existing setups
        // and no encryption pass without it.
        ValidationRule(
            nameof(AcknowledgePasswordLoss),
            this.WhenAnyValue(
                connection => connection.EncryptionChoice, connection => connection.AcknowledgePasswordLoss,
                (choice, acknowledged) => choice != EncryptionChoice.New || acknowledged),
            Resources.Strings.EncryptionAcknowledgeRequired);

        // Blocks a new encrypted setup when the license does not allow writing encrypted content.
        // Choosing Existing or None always passes this rule.
        ValidationRule(
            nameof(EncryptionChoice),
            this.WhenAnyValue(
                connection => connection.EncryptionChoice, connection => connection.CanCreateEncryption,
                (choice, canCreate) => choice != EncryptionChoice.New || canCreate),
            string.Format(Resources.Strings.EncryptionNewNeedsPro, LicenseFeatures.ActivationHint));

        // Required only when the selected provider needs an explicit endpoint. Whitespace alone
        // counts as empty.
        ValidationRule(
            nameof(ServiceUrl),
            this.WhenAnyValue(connection => connection.ServiceUrl, connection => connection.IsServiceUrlRequired,
                (url, isRequired) => !isRequired || !string.IsNullOrWhiteSpace(url)),
            Resources.Strings.ServiceUrlRequired);
        ValidationRule(
            nameof(ServiceUrl),
            this.WhenAnyValue(connection => connection.ServiceUrl,
                url => string.IsNullOrWhiteSpace(url) || Uri.TryCreate(url.Trim(), UriKind.Absolute, out _)),
            Resources.Strings.ServiceUrlInvalid);
        // Only S3-family providers with access-key auth need a key ID. Turning UseAccessKey off
        // also drops the ID and secret from the draft.
        ValidationRule(
            nameof(AccessKeyId),
            this.WhenAnyValue(connection => connection.AccessKeyId, connection => connection.UseAccessKey, connection => connection.Provider,
                (accessKeyId, useAccessKey, provider) => !IsS3(provider) || !useAccessKey || !string.IsNullOrWhiteSpace(accessKeyId)),
            Resources.Strings.AccessKeyIdRequired);
        // A stored secret satisfies this rule only when it is an S3 secret (stored kind "s3").
        // Otherwise a new secret must be typed.
        ValidationRule(
            nameof(SecretAccessKey),
            this.WhenAnyValue(
                connection => connection.SecretAccessKey, connection => connection.UseAccessKey, connection => connection.HasStoredSecret,
                connection => connection.Provider,
                (secret, useAccessKey, hasStoredSecret, provider) =>
                    !IsS3(provider) || !useAccessKey || (hasStoredSecret && _storedSecretKind == "s3") || !string.IsNullOrEmpty(secret)),
            Resources.Strings.SecretRequired);
        // Connection-string mode carries the account inside the secret, so the account name is
        // needed only for the other Azure modes.
        ValidationRule(
            nameof(AzureAccountName),
            this.WhenAnyValue(
                connection => connection.AzureAccountName, connection => connection.Provider, connection => connection.AzureAuthMode,
                (account, provider, mode) => !StorageProviderPresets.IsAzure(provider) || mode == AzureAuthMode.ConnectionString
                                             || !string.IsNullOrWhiteSpace(account)),
            Resources.Strings.AzureAccountRequired);
        // A blank account passes here and is left to the rule above. A non-blank one is trimmed
        // before the name check.
        ValidationRule(
            nameof(AzureAccountName),
            this.WhenAnyValue(connection => connection.AzureAccountName, connection => connection.Provider,
                (account, provider) => !StorageProviderPresets.IsAzure(provider) || string.IsNullOrWhiteSpace(account)
                                       || StorageProviderPresets.IsValidAzureAccountName(account.Trim())),
            Resources.Strings.AzureAccountInvalidShort);
        // Default Azure authentication sends no secret, so it passes. HasStoredSecret only
        // triggers re-evaluation, while the lambda itself reads HasUsableStoredSecret.
        ValidationRule(
            nameof(AzureSecret),
            this.WhenAnyValue(
                connection => connection.AzureSecret, connection => connection.Provider, connection => connection.AzureAuthMode,
                connection => connection.HasStoredSecret,
                (secret, provider, mode, _) => !StorageProviderPresets.IsAzure(provider) || mode == AzureAuthMode.Default
                                               || HasUsableStoredSecret || !string.IsNullOrWhiteSpace(secret)),
            Resources.Strings.AzureSecretRequired);

        // MarkSaveAttempted runs before the validity check, and a previous save error is cleared.
        // While any rule fails, the command returns without calling the interactor.
        SaveCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            MarkSaveAttempted();
            SaveError = null;

            if (!IsCurrentlyValid)
            {
                return;
            }

            try
            {
                // Interactor failures of these two exception types become SaveError text and keep
                // the editor open. Other exception types propagate out of the command.
                await _connectionsInteractor.SaveAsync(CurrentDraft(), CancellationToken.None);
            }
            catch (InvalidOperationException exception)
            {
                SaveError = exception.Message;
                return;
            }
            catch (ArgumentException exception)
            {
                SaveError = exception.Message;
                return;
            }

            // Navigation back happens only after a save that did not throw.
            await NavigateBackAsync();
        });

        // Local function shared by Save and Cancel. It executes the router's NavigateBack command
        // and awaits it as a task.
        Task NavigateBackAsync() =>
            HostScreen.Router.NavigateBack.Execute().ToTask();

        CancelCommand = ReactiveCommand.CreateFromTask(NavigateBackAsync);
        ExportRcloneConfigCommand = ReactiveCommand.CreateFromTask(ExportRcloneConfigAsync);

        TestConnectionCommand = ReactiveCommand.CreateFromTask(TestConnectionAsync);
        // IsTesting mirrors the command's IsExecuting stream, so it is true from the start of the
        // test until its last await finishes.
        _isTesting = TestConnectionCommand.IsExecuting.ToProperty(this, nameof(IsTesting));

        ListBucketsCommand = ReactiveCommand.CreateFromTask(ListBucketsAsync);
        _isListingBuckets = ListBucketsCommand.IsExecuting.ToProperty(this, nameof(IsListingBuckets));

        // The view answers PickPrivateKey with a chosen path. A null or empty answer, as on
        // cancel, leaves the current path unchanged.
        BrowsePrivateKeyCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            var picked = await PickPrivateKey.Handle(PrivateKeyPath).ToTask();

            if (picked is { Length: > 0 })
            {
                PrivateKeyPath = picked;
            }
        });

        // Applies only the parts of a suggested fix that are set, then reruns the test. Setting
        // Region or ForcePathStyle raises PropertyChanged, which bumps the test version and clears
        // the old result before the new test starts.
        ApplyFixCommand = ReactiveCommand.CreateFromTask<ConnectionFix>(async fix =>
        {
            if (fix.Region is { } region)
            {
                Region = region;
            }
            if (fix.ForcePathStyle is { } forcePathStyle)
            {
                ForcePathStyle = forcePathStyle;
            }

            await TestConnectionCommand.Execute().ToTask();
        });

        // Any change to a tested property invalidates the shown result and any test still running.
        // For example, a test starts with version 5, the user edits Region and the version becomes
        // 6, so the finished test sees 5 ≠ 6 and drops its report.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is { } name && TestedProperties.Contains(name))
            {
                _testVersion++;
                TestResult = null;
            }
        };

        // Created once and executed on every activation. Its subscription is tied to the
        // activation's disposables.
        var loadCommand = ReactiveCommand.CreateFromTask(LoadAsync);

        this.WhenActivated(disposables =>
        {
            loadCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Route segment under which the router records this view model.
    /// </summary>
    public string UrlPathSegment => "connections-edit";
    public IScreen HostScreen { get; }
    public ViewModelActivator Activator { get; } = new();

    /// <summary>
    /// A missing id means the form creates a new connection; the header text follows from it.
    /// </summary>
    public bool IsNew => _connectionId == null;
    public string HeaderText => IsNew ? Resources.Strings.NewConnection : Resources.Strings.EditConnection;

    public IReadOnlyList<StorageProviderOption> ProviderOptions => StorageProviderOption.All;
    public IReadOnlyList<AzureAuthModeOption> AzureAuthModeOptions => AzureAuthModeOption.All;
    public IReadOnlyList<SftpAuthModeOption> SftpAuthModeOptions => SftpAuthModeOption.All;
    public IReadOnlyList<FtpEncryptionOption> FtpEncryptionOptions => FtpEncryptionOption.All;
    public IReadOnlyList<WebDavPresetOption> WebDavPresetOptions => WebDavPresetOption.All;

    public ReactiveCommand<RxVoid, RxVoid> BrowsePrivateKeyCommand { get; }
    public Interaction<string, string?> PickPrivateKey { get; } = new();

    public ReactiveCommand<RxVoid, RxVoid> ExportRcloneConfigCommand { get; }

    /// <summary>Suggested file name in, chosen path (or null if cancelled) out.</summary>
    public Interaction<string, string?> PickRcloneExportPath { get; } = new();
    public IReadOnlyList<EncryptionChoiceOption> EncryptionChoiceOptions => EncryptionChoiceOption.All;
    public IReadOnlyList<NameModeOption> NameModeOptions => NameModeOption.All;
    public IReadOnlyList<NameEncodingOption> NameEncodingOptions => NameEncodingOption.All;

    public EncryptionChoice EncryptionChoice
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = EncryptionChoice.None;

    /// <summary>
    /// Maps the enum to its option object for the combo box. A null from the binding is ignored, so
    /// a cleared selection cannot reset the choice.
    /// </summary>
    public EncryptionChoiceOption SelectedEncryptionChoice
    {
        get => EncryptionChoiceOptions.First(option => option.Choice == EncryptionChoice);
        set { if (value is not null) EncryptionChoice = value.Choice; }
    }

    public bool IsEncryptionEnabled => EncryptionChoice != EncryptionChoice.None;
    public bool IsNewEncryption => EncryptionChoice == EncryptionChoice.New;

    // Only creating new encrypted content needs the license; existing
    // encrypted content stays usable.
    public bool CanCreateEncryption
    {
        get;
        // Only LoadAsync sets this, from the license entitlements.
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = true;

    /// <summary>
    /// The hint appears only when the user picks a new setup that the license does not allow.
    /// </summary>
    public bool ShowEncryptionLicenseHint => IsNewEncryption && !CanCreateEncryption;
    /// <summary>
    /// Same text as the license validation message, so the inline hint and the error read alike.
    /// </summary>
    public string EncryptionLicenseHint => string.Format(Resources.Strings.EncryptionNewNeedsPro, LicenseFeatures.ActivationHint);

    public string EncryptionPassword
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = string.Empty;

    public string EncryptionPasswordRepeat
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = string.Empty;

    /// <summary>
    /// When off, CurrentEncryption passes no salt value even if the box still holds text.
    /// </summary>
    public bool UseEncryptionSalt
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string EncryptionSalt
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = string.Empty;

    /// <summary>
    /// Passed into the encryption draft. It also relaxes the password and salt rules for existing
    /// encryption when turned off.
    /// </summary>
    public bool RememberEncryptionPassword
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = true;

    /// <summary>
    /// Encryption-only option, sent with the encryption draft and restored from the saved setup.
    /// </summary>
    public bool ClearCacheOnDisconnect
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = true;

    public EncryptionNameMode NameMode
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public EncryptionNameEncoding NameEncoding
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool EncryptDirectoryNames
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = true;

    public bool AcknowledgePasswordLoss
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Besides its own change, the setter raises EncryptionPasswordPlaceholder, which is computed
    /// from this value and has no notification of its own.
    /// </summary>
    public bool HasStoredEncryptionPassword
    {
        get;
        private set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(EncryptionPasswordPlaceholder));
        }
    }

    /// <summary>
    /// The setter also raises EncryptionSaltPlaceholder for the same reason.
    /// </summary>
    public bool HasStoredEncryptionSalt
    {
        get;
        private set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(EncryptionSaltPlaceholder));
        }
    }

    /// <summary>
    /// Shows the "keep" text only for existing encryption with a stored password. A new setup
    /// always shows the normal prompt.
    /// </summary>
    public string EncryptionPasswordPlaceholder =>
        HasStoredEncryptionPassword && !IsNewEncryption
            ? Resources.Strings.EncryptionPasswordKeep
            : Resources.Strings.EncryptionPasswordPlaceholder;

    public string EncryptionSaltPlaceholder =>
        HasStoredEncryptionSalt
            ? Resources.Strings.EncryptionSaltKeep
            : Resources.Strings.EncryptionSaltPlaceholder;

    /// <summary>
    /// Maps NameMode to its option for the combo box and ignores null from the binding.
    /// </summary>
    public NameModeOption SelectedNameMode
    {
        get => NameModeOptions.First(option => option.Mode == NameMode);
        set { if (value is not null) NameMode = value.Mode; }
    }

    public NameEncodingOption SelectedNameEncoding
    {
        get => NameEncodingOptions.First(option => option.Encoding == NameEncoding);
        set { if (value is not null) NameEncoding = value.Encoding; }
    }

    /// <summary>
    /// Holds either the saved-path confirmation or an error text. ExportFailed tells which of the
    /// two it is.
    /// </summary>
    public string? ExportMessage
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool ExportFailed
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Any name mode other than Off encrypts names.
    /// </summary>
    public bool EncryptsNames => NameMode != EncryptionNameMode.Off;

    public ReactiveCommand<RxVoid, RxVoid> SaveCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> TestConnectionCommand { get; }
    public bool IsTesting => _isTesting.Value;
    public ReactiveCommand<RxVoid, RxVoid> ListBucketsCommand { get; }
    public ReactiveCommand<ConnectionFix, RxVoid> ApplyFixCommand { get; }
    public bool IsListingBuckets => _isListingBuckets.Value;

    /// <summary>
    /// Filled by ListBucketsAsync in ordinal order. It is cleared on each provider change and at
    /// the start of each listing.
    /// </summary>
    public ObservableCollection<string> BucketOptions { get; } = [];
    public bool HasBucketOptions => BucketOptions.Count > 0;

    /// <summary>
    /// Picking a listed bucket copies it into BucketName. A null or empty value, as when the
    /// options are cleared, leaves BucketName unchanged.
    /// </summary>
    public string? SelectedBucketOption
    {
        get;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);

            if (!string.IsNullOrEmpty(value))
            {
                BucketName = value;
            }
        }
    }

    /// <summary>
    /// Set by ListBucketsAsync on failure or empty result, and cleared on provider change or a new
    /// listing.
    /// </summary>
    public string? BucketListError
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Null until a test finishes. It is cleared when a test starts and whenever a tested property
    /// changes.
    /// </summary>
    public ConnectionTestResultViewModel? TestResult
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsServiceUrlRequired => _isServiceUrlRequired.Value;
    public string ServiceUrlPlaceholder => _serviceUrlPlaceholder.Value;
    public string RegionPlaceholder => _regionPlaceholder.Value;

    public bool IsAzure => StorageProviderPresets.IsAzure(Provider);
    public bool IsGoogleCloudStorage => Provider == StorageProvider.GoogleCloudStorage;
    public bool IsS3Compatible => IsS3(Provider);
    public bool IsFileServer => StorageProviderPresets.IsFileServer(Provider);
    /// <summary>
    /// Every provider that is not a file server counts as object storage, Azure included.
    /// </summary>
    public bool IsObjectStorage => !IsFileServer;
    public bool IsSftp => Provider == StorageProvider.Sftp;
    public bool IsFtp => Provider == StorageProvider.Ftp;
    public bool IsWebDav => Provider == StorageProvider.WebDav;

    public bool UsesHost => StorageProviderPresets.UsesHost(Provider);

    /// <summary>
    /// Private-key mode applies only to SFTP; the auth mode value is ignored for other providers.
    /// </summary>
    public bool IsPrivateKey => IsSftp && SftpAuthMode == SftpAuthMode.PrivateKey;

    /// <summary>
    /// Shown when credentials would cross the network unencrypted: FTP with
    /// encryption off entirely, or WebDAV pointed at an http:// service URL.
    /// </summary>
    public bool IsUnencrypted => Provider switch
    {
        StorageProvider.Ftp => FtpEncryption == FtpEncryption.None,
        StorageProvider.WebDav => ServiceUrl?.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase) ?? false,
        _ => false
    };

    /// <summary>Grey default next to the port box; for FTP it depends on the encryption mode.</summary>
    public string PortPlaceholder => string.Format(
        Resources.Strings.PortPlaceholder,
        FileServers.DefaultPort(Provider, FtpEncryption));

    /// <summary>
    /// FTP shows a placeholder that mentions anonymous access, since an empty FTP user needs no
    /// password.
    /// </summary>
    public string UserNamePlaceholder => IsFtp ? Resources.Strings.UserNamePlaceholderAnonymous : Resources.Strings.UserNamePlaceholder;

    public string RootPathHelp => IsSftp ? Resources.Strings.RootPathHelpSftp : Resources.Strings.RootPathHelpFtp;

    /// <summary>
    /// Taken from the currently selected WebDAV preset option.
    /// </summary>
    public string WebDavHelp => SelectedWebDavPreset.Help;

    /// <summary>FTP's empty user is anonymous - nothing to type - so the password rules must not demand one.</summary>
    public bool RequiresServerPassword => Provider switch
    {
        StorageProvider.Sftp => SftpAuthMode == SftpAuthMode.Password,
        StorageProvider.Ftp => !FileServers.IsAnonymousFtpUser(UserName),
        StorageProvider.WebDav => !string.IsNullOrWhiteSpace(UserName),
        _ => false
    };

    /// <summary>
    /// Private-key mode shows the box for the key's passphrase even though RequiresServerPassword
    /// is false there.
    /// </summary>
    public bool IsServerSecretVisible => IsFileServer && (RequiresServerPassword || IsPrivateKey);

    /// <summary>
    /// A usable stored secret takes precedence and shows the keep text. Otherwise the label names a
    /// passphrase or a password depending on the SFTP mode.
    /// </summary>
    public string ServerSecretPlaceholder =>
        HasUsableStoredSecret
            ? Resources.Strings.SecretPlaceholderKeep
            : IsPrivateKey ? Resources.Strings.PassphrasePlaceholder : Resources.Strings.PasswordPlaceholder;

    /// <summary>
    /// Key help applies to SFTP key auth, and the anonymous help texts apply to FTP and WebDAV when
    /// no password is needed. Everything else, including SFTP password mode, gets the generic
    /// password help.
    /// </summary>
    public string ServerSecretHelp => Provider switch
    {
        StorageProvider.Sftp when IsPrivateKey => Resources.Strings.PrivateKeyHelp,
        StorageProvider.Ftp when !RequiresServerPassword => Resources.Strings.FtpAnonymousHelp,
        StorageProvider.WebDav when !RequiresServerPassword => Resources.Strings.WebDavAnonymousHelp,
        _ => Resources.Strings.ServerPasswordHelp
    };

    /// <summary>
    /// Region and path style visibility come from the provider presets.
    /// </summary>
    public bool ShowRegion => StorageProviderPresets.UsesRegion(Provider);
    public bool ShowPathStyle => StorageProviderPresets.UsesPathStyle(Provider);

    /// <summary>
    /// Azure calls a bucket a container, so the title, placeholder and help switch together.
    /// </summary>
    public string BucketTitle => IsAzure ? Resources.Strings.Container : Resources.Strings.Bucket;
    public string BucketPlaceholder => IsAzure ? Resources.Strings.ContainerPlaceholder : Resources.Strings.BucketPlaceholder;
    public string BucketHelp => IsAzure ? Resources.Strings.ContainerHelp : Resources.Strings.BucketHelp;

    /// <summary>
    /// In connection-string mode the account name is optional, which matches the placeholder text
    /// below.
    /// </summary>
    public bool IsAzureAccountRequired => IsAzure && AzureAuthMode != AzureAuthMode.ConnectionString;
    public string AzureAccountPlaceholder => AzureAuthMode == AzureAuthMode.ConnectionString
                                             ? Resources.Strings.AzureAccountPlaceholderOptional
                                             : Resources.Strings.AzureAccountPlaceholder;

    /// <summary>
    /// Default Azure auth sends no secret, so the box is hidden in that mode.
    /// </summary>
    public bool IsAzureSecretVisible => IsAzure && AzureAuthMode != AzureAuthMode.Default;

    /// <summary>
    /// A stored secret of the kind the current auth mode expects. Switching modes
    /// to another kind must expose an empty box, or Keep would silently resolve
    /// to the other kind.
    /// </summary>
    public bool HasUsableStoredSecret => HasStoredSecret && _storedSecretKind == CurrentSecretKind();

    /// <summary>
    /// A usable stored secret shows the keep text. Otherwise the prompt names the secret the
    /// current mode expects, with the account key as the fallback.
    /// </summary>
    public string AzureSecretPlaceholder =>
        HasUsableStoredSecret
            ? Resources.Strings.SecretPlaceholderKeep
            : AzureAuthMode switch
            {
                AzureAuthMode.SasToken => Resources.Strings.AzureSasPlaceholder,
                AzureAuthMode.ConnectionString => Resources.Strings.AzureConnectionStringPlaceholder,
                _ => Resources.Strings.AzureKeyPlaceholder
            };

    /// <summary>
    /// Any mode not matched by the three named cases falls back to the account-key help.
    /// </summary>
    public string AzureSecretHelp => AzureAuthMode switch
    {
        AzureAuthMode.SasToken => Resources.Strings.AzureSasHelp,
        AzureAuthMode.ConnectionString => Resources.Strings.AzureConnectionStringHelp,
        AzureAuthMode.Default => Resources.Strings.AzureDefaultHelp,
        _ => Resources.Strings.AzureKeyHelp
    };

    /// <summary>
    /// Used only by host-based file servers; BaseDraft sends null otherwise.
    /// </summary>
    public string? Host
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>Text rather than a number so empty/garbage is validatable; parsed when building the draft.</summary>
    public string? Port
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string? UserName
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Used only by host-based providers; other providers get null in the draft.
    /// </summary>
    public string? RootPath
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Matters only for SFTP; BaseDraft sends null for other providers.
    /// </summary>
    public SftpAuthMode SftpAuthMode
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public SftpAuthModeOption SelectedSftpAuthMode
    {
        get => SftpAuthModeOptions.First(option => option.Mode == SftpAuthMode);
        set { if (value is not null) SftpAuthMode = value.Mode; }
    }

    public string? PrivateKeyPath
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>The server password, or the key's passphrase when key auth is selected.</summary>
    public string ServerSecret
    {
        set => this.RaiseAndSetIfChanged(ref field, value);
        get;
    }
    = string.Empty;

    /// <summary>
    /// Defaults to Explicit, so a new FTP connection starts with encryption on.
    /// </summary>
    public FtpEncryption FtpEncryption
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = FtpEncryption.Explicit;

    public FtpEncryptionOption SelectedFtpEncryption
    {
        get => FtpEncryptionOptions.First(option => option.Encryption == FtpEncryption);
        set { if (value is not null) FtpEncryption = value.Encryption; }
    }

    /// <summary>
    /// Defaults to passive mode and is sent only for FTP.
    /// </summary>
    public bool FtpPassiveMode
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = true;

    public WebDavPreset WebDavPreset
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Maps the preset to its option object, which supplies the WebDAV help text and URL pattern.
    /// </summary>
    public WebDavPresetOption SelectedWebDavPreset
    {
        get => WebDavPresetOptions.First(option => option.Preset == WebDavPreset);
        set { if (value is not null) WebDavPreset = value.Preset; }
    }

    /// <summary>
    /// Only a stored S3 secret gives the S3 secret box the keep text. Secrets of other kinds leave
    /// it empty with the normal prompt.
    /// </summary>
    public string SecretPlaceholder =>
        HasStoredSecret && _storedSecretKind == "s3" ? Resources.Strings.SecretPlaceholderKeep : Resources.Strings.SecretPlaceholder;

    /// <summary>
    /// The setter raises each placeholder and flag computed from it, since they raise nothing
    /// themselves.
    /// </summary>
    public bool HasStoredSecret
    {
        get;
        private set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(SecretPlaceholder));
            this.RaisePropertyChanged(nameof(AzureSecretPlaceholder));
            this.RaisePropertyChanged(nameof(HasUsableStoredSecret));
            this.RaisePropertyChanged(nameof(ServerSecretPlaceholder));
        }
    }

    /// <summary>
    /// Secret kind the current provider and auth modes expect. It is compared with
    /// _storedSecretKind to decide whether the stored secret is usable.
    /// </summary>
    private string CurrentSecretKind() => BucketConnectionsInteractor.SecretKind(Provider, AzureAuthMode, SftpAuthMode);

    public string Name
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = string.Empty;

    public StorageProvider Provider
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public StorageProviderOption SelectedProvider
    {
        // The S3-compatible header holds the same value as its first entry, so
        // the lookup must skip headers or the binding could never select either one.
        get => ProviderOptions.First(option => option.IsHeader == false && option.Provider == Provider);
        // Selecting a header entry is refused. The property change is re-raised so the combo box
        // snaps back to the option for the current Provider.
        set
        {
            if (value is { IsHeader: false })
            {
                Provider = value.Provider;
            }
            else
            {
                this.RaisePropertyChanged(nameof(SelectedProvider));
            }
        }
    }

    /// <summary>
    /// For file servers only WebDAV sends this to the draft. It also feeds the unencrypted warning
    /// and the URL rules.
    /// </summary>
    public string? ServiceUrl
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string? Region
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Trimmed when the draft is built and emptied for the bucket listing request.
    /// </summary>
    public string BucketName
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = string.Empty;

    public string? RootPrefix
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Reset to the provider default on user provider changes and sent only where ShowPathStyle is
    /// true.
    /// </summary>
    public bool ForcePathStyle
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// When off, no access key ID or secret goes into the S3 draft, and the key rules pass.
    /// </summary>
    public bool UseAccessKey
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = true;

    public string? AccessKeyId
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string? SecretAccessKey
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = string.Empty;

    /// <summary>
    /// Sent only for Google Cloud Storage.
    /// </summary>
    public string? ProjectId
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string? AzureAccountName
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public AzureAuthMode AzureAuthMode
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public AzureAuthModeOption SelectedAzureAuthMode
    {
        get => AzureAuthModeOptions.First(option => option.Mode == AzureAuthMode);
        set { if (value is not null) AzureAuthMode = value.Mode; }
    }

    public string? AzureSecret
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    = string.Empty;

    /// <summary>
    /// Public setter. It is also set by LoadAsync when the connection can no longer be found.
    /// </summary>
    public string? SaveError
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>Everything that is neither Azure nor a file server speaks S3.</summary>
    private static bool IsS3(StorageProvider provider) =>
        !StorageProviderPresets.IsAzure(provider) && !StorageProviderPresets.IsFileServer(provider);

    /// <summary>Empty is valid (provider default) - only garbage and out-of-range values are rejected.</summary>
    private static bool TryParsePort(string? text, out int? port)
    {
        // Null means "use the provider default", both for blank input and for the failure case.
        port = null;

        // Blank or whitespace-only text is valid and leaves the port null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // NumberStyles.None rejects signs, inner spaces, separators and decimals, while Trim
        // removes outer spaces first. For example, " 22 " gives 22, while "+21", "22.0", "0" and
        // "65536" fail.
        if (int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value is >= 1 and <= 65535)
        {
            port = value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Combines the provider-specific base draft with the encryption section through a record
    /// with-expression.
    /// </summary>
    private BucketConnectionDraft CurrentDraft() => BaseDraft() with { Encryption = CurrentEncryption() };

    /// <summary>
    /// Returns null when encryption is off, so no encryption settings travel with the draft. An
    /// empty password becomes null. The salt value is passed only when salt use is on and something
    /// was typed, while the UseEncryptionSalt flag itself always goes through.
    /// </summary>
    private EncryptionDraft? CurrentEncryption()
    {
        if (!IsEncryptionEnabled)
        {
            return null;
        }

        return new EncryptionDraft(
            NameMode,
            NameEncoding,
            EncryptDirectoryNames,
            string.IsNullOrEmpty(EncryptionPassword) ? null : EncryptionPassword,
            UseEncryptionSalt && !string.IsNullOrEmpty(EncryptionSalt) ? EncryptionSalt : null,
            UseEncryptionSalt,
            RememberEncryptionPassword,
            ClearCacheOnDisconnect,
            _encryptionSuffix);
    }

    /// <summary>
    /// Builds the config text first, so interactor errors appear before any file dialog. Then it
    /// asks the view for a path and writes the file there.
    /// </summary>
    private async Task ExportRcloneConfigAsync()
    {
        // Clears the previous outcome so an old message does not stay visible during a new export.
        ExportMessage = null;
        ExportFailed = false;

        string config;

        try
        {
            config = await _connectionsInteractor.ExportRcloneConfigAsync(CurrentDraft(), CancellationToken.None);
        }
        catch (ArgumentException exception)
        {
            ExportFailed = true;
            ExportMessage = exception.Message;
            return;
        }
        catch (InvalidOperationException exception)
        {
            ExportFailed = true;
            ExportMessage = exception.Message;
            return;
        }

        // The suggested name is the remote name derived from Name, or from "s3bc" when Name is
        // blank, followed by "-rclone.conf".
        var suggested = Application.Export.RcloneConfigExporter.RemoteName(string.IsNullOrWhiteSpace(Name) ? "s3bc" : Name) + "-rclone.conf";

        var chosen = await PickRcloneExportPath.Handle(suggested).ToTask();

        // A cancelled dialog ends the export with no message, since the previous one was already
        // cleared.
        if (chosen is not { Length: > 0 })
        {
            return;
        }

        try
        {
            await File.WriteAllTextAsync(chosen, config);
            ExportMessage = string.Format(Resources.Strings.RcloneExportSaved, chosen);
        }
        // WriteAllTextAsync surfaces disk/sharing IO ("drive full", "file in
        // use") and UnauthorizedAccessException on read-only targets.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ExportFailed = true;
            ExportMessage = exception.Message;
        }
    }

    /// <summary>
    /// Produces one of three draft shapes: file server, S3 family or Azure. Fields that do not
    /// apply to the chosen family are passed as null so values left over from another provider are
    /// not included.
    /// </summary>
    private BucketConnectionDraft BaseDraft()
    {
        if (IsFileServer)
        {
            // File-server drafts carry no bucket, region or access key. The password or passphrase
            // goes in the secret slot only while its box is shown.
            return new BucketConnectionDraft(
                _connectionId,
                Name.Trim(),
                Provider,
                // Only WebDAV uses the URL; for the others it is host + path.
                Provider == StorageProvider.WebDav ? ServiceUrl : null,
                Region: null,
                BucketName: string.Empty,
                RootPrefix: null,
                ForcePathStyle: null,
                AccessKeyId: null,
                PlainSecretAccessKey: IsServerSecretVisible ? ServerSecret : null)
            {
                Host = UsesHost ? Host : null,
                Port = UsesHost && TryParsePort(Port, out var port) ? port : null,
                UserName = UserName,
                RootPath = UsesHost ? RootPath : null,
                SftpAuthMode = IsSftp ? SftpAuthMode : null,
                // A stale key path must not survive a switch back to password auth.
                PrivateKeyPath = IsPrivateKey ? PrivateKeyPath : null,
                FtpEncryption = IsFtp ? FtpEncryption : null,
                FtpPassiveMode = IsFtp ? FtpPassiveMode : null
            };
        }

        // Covers every provider that is neither Azure nor a file server. Region, path style and
        // project ID are included only where the preset uses them.
        if (!IsAzure)
        {
            return new BucketConnectionDraft(
                _connectionId,
                Name.Trim(),
                Provider,
                ServiceUrl,
                ShowRegion ? Region : null,
                BucketName.Trim(),
                RootPrefix,
                ShowPathStyle ? ForcePathStyle : null,
                UseAccessKey ? AccessKeyId : null,
                UseAccessKey ? SecretAccessKey : null,
                ProjectId: IsGoogleCloudStorage ? ProjectId : null);
        }

        // Azure drafts carry the account name and auth mode. There is never a region, path style
        // or access key ID.
        return new BucketConnectionDraft(
            _connectionId,
            Name.Trim(),
            Provider,
            ServiceUrl,
            Region: null,
            BucketName.Trim(),
            RootPrefix,
            ForcePathStyle: null,
            AccessKeyId: null,
            // Default authentication sends no secret.
            AzureAuthMode == AzureAuthMode.Default ? null : AzureSecret,
            ProjectId: null,
            AzureAccountName: AzureAccountName,
            AzureAuthMode: AzureAuthMode);
    }

    /// <summary>
    /// Builds the draft, lets the interactor prepare a request, and runs the tester. The report is
    /// published only if no newer test or edit has happened since the start.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        // Captured before the awaits, so completions of tests that began earlier
        // can be recognized as stale instead of wiping the result of a newer test.
        var version = ++_testVersion;
        // Hides the previous result while this test runs.
        TestResult = null;

        ConnectionTestReport report;

        try
        {
            // The trust prompt is attached to a copy of the prepared request through a
            // with-expression before testing.
            var request = await _connectionsInteractor.PrepareTestAsync(CurrentDraft(), CancellationToken.None);
            report = await _connectionTester.TestAsync(request with { TrustPrompt = _trustPrompt }, CancellationToken.None);
        }
        catch (ArgumentException exception)
        {
            // Draft or interactor errors become a failed report with the exception message and no
            // steps, shown like any other failed test.
            report = new ConnectionTestReport(false, exception.Message, null, null, Array.Empty<ConnectionTestStep>(), null, null);
        }
        catch (InvalidOperationException exception)
        {
            report = new ConnectionTestReport(false, exception.Message, null, null, Array.Empty<ConnectionTestStep>(), null, null);
        }

        // A mismatch means the form changed or another test began during the awaits, so this
        // report is discarded.
        if (version == _testVersion)
        {
            // The result view model receives ApplyFixCommand so that suggested fixes can be
            // applied from it.
            TestResult = new ConnectionTestResultViewModel(report, ApplyFixCommand);
        }
    }

    /// <summary>
    /// Lists bucket or container names for the current credentials, using the same preparation path
    /// as a test.
    /// </summary>
    private async Task ListBucketsAsync()
    {
        BucketListError = null;
        BucketOptions.Clear();

        try
        {
            // Buckets are listed at the account root, so the draft's own bucket is cleared.
            var request = await _connectionsInteractor.PrepareTestAsync(CurrentDraft() with { BucketName = string.Empty }, CancellationToken.None);
            // Only the Endpoint of the prepared request is passed to the lister.
            var buckets = await _bucketLister.ListBucketNamesAsync(request.Endpoint, CancellationToken.None);

            // Ordinal sort, so "Zeta" comes before "alpha" and the order does not depend on
            // culture.
            foreach (var bucket in buckets.Order(StringComparer.Ordinal))
            {
                BucketOptions.Add(bucket);
            }

            // An empty account is reported with the wording that matches the provider (containers
            // for Azure, buckets otherwise).
            if (BucketOptions.Count == 0)
            {
                BucketListError = IsAzure ? Resources.Strings.NoContainersFound : Resources.Strings.NoBucketsFound;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            BucketListError = exception.Message;
        }
    }

    /// <summary>
    /// Reads the license first, then loads the saved connection if there is an id.
    /// </summary>
    private async Task LoadAsync()
    {
        // Without entitlements, CanCreateEncryption keeps its default of true.
        if (_licenseEntitlements is not null)
        {
            CanCreateEncryption = (await _licenseEntitlements.GetAsync(CancellationToken.None)).CanWriteEncrypted;
        }

        // New connections keep their default field values.
        if (_connectionId is not { } connectionId)
        {
            return;
        }

        var connection = await _connectionsInteractor.GetByIdAsync(connectionId, CancellationToken.None);

        // The connection no longer exists. The message goes to SaveError, and the fields keep
        // their defaults.
        if (connection is null)
        {
            SaveError = Resources.Strings.ConnectionGone;
            return;
        }

        // Only whether the secrets exist is asked, not the secrets themselves.
        var hasStoredSecret = connection.HasSecret && await _connectionsInteractor.HasSecretAsync(connectionId, CancellationToken.None);
        // Password presence is asked only when the saved setup remembers the password, and salt
        // presence only when it also uses a salt. Otherwise the flag is false without a call.
        var hasStoredEncryptionPassword = connection.Encryption is { RememberPassword: true }
                                          && await _connectionsInteractor.HasEncryptionPasswordAsync(connectionId, CancellationToken.None);
        var hasStoredEncryptionSalt = connection.Encryption is { RememberPassword: true, UsesSalt: true }
                                      && await _connectionsInteractor.HasEncryptionSaltAsync(connectionId, CancellationToken.None);

        // Set only after all awaits, just before the synchronous assignments it guards.
        _isLoading = true;

        try
        {
            // The stored kind and flags are set before the field values, so placeholders and rules
            // already see them when the fields change.
            _storedSecretKind = BucketConnectionsInteractor.SecretKind(connection);
            HasStoredSecret = hasStoredSecret;
            HasStoredEncryptionPassword = hasStoredEncryptionPassword;
            HasStoredEncryptionSalt = hasStoredEncryptionSalt;

            // Kept so Save writes back the suffix the connection already has.
            _encryptionSuffix = connection.Encryption?.Suffix;

            // The regular setters run here, so every subscription and rule above fires. Provider
            // is set before ForcePathStyle, which then receives the stored value.
            LoadWithoutMarkingTouched(() =>
            {
                Name = connection.Name;
                Provider = connection.Provider;
                ServiceUrl = connection.ServiceUrl;
                // Azure has no region, so any stored value is dropped.
                Region = connection.IsAzure ? null : connection.Region;
                BucketName = connection.BucketName;
                RootPrefix = connection.RootPrefix;
                ForcePathStyle = connection.EffectiveForcePathStyle;
                // Access-key auth is inferred from whether a key ID was saved.
                UseAccessKey = connection.AccessKeyId != null;
                AccessKeyId = connection.AccessKeyId;
                ProjectId = connection.ProjectId;
                AzureAccountName = connection.AzureAccountName;
                AzureAuthMode = connection.EffectiveAzureAuthMode;
                Host = connection.Host;
                // Formatted with the invariant culture, so 2222 becomes "2222"; a missing port
                // stays null and shows the placeholder.
                Port = connection.Port?.ToString(CultureInfo.InvariantCulture);
                UserName = connection.UserName;
                RootPath = connection.RootPath;
                SftpAuthMode = connection.EffectiveSftpAuthMode;
                PrivateKeyPath = connection.PrivateKeyPath;
                FtpEncryption = connection.EffectiveFtpEncryption;
                // Missing passive mode falls back to true, the same as the property default.
                FtpPassiveMode = connection.FtpPassiveMode ?? true;
                // For WebDAV the preset is detected from the saved URL. Other providers get
                // Nextcloud.
                WebDavPreset = connection.Provider == StorageProvider.WebDav
                    ? WebDavPresetOption.Detect(connection.ServiceUrl)
                    : WebDavPreset.Nextcloud;

                // Existing only. New encryption is never restored from the saved
                // record, so re-opening the editor never re-offers it.
                if (connection.Encryption is { } encryption)
                {
                    EncryptionChoice = EncryptionChoice.Existing;
                    NameMode = encryption.NameMode;
                    NameEncoding = encryption.NameEncoding;
                    EncryptDirectoryNames = encryption.EncryptDirectoryNames;
                    UseEncryptionSalt = encryption.UsesSalt;
                    RememberEncryptionPassword = encryption.RememberPassword;
                    ClearCacheOnDisconnect = encryption.ClearCacheOnDisconnect;
                }
            });
        }
        finally
        {
            // Always reset, even when an assignment throws, so later provider changes reset path
            // style again.
            _isLoading = false;
        }
    }

    /// <summary>What to type in the endpoint box for the selected provider.</summary>
    private string ServiceUrlHint(StorageProvider provider) => provider switch
    {
        StorageProvider.MinIO => Resources.Strings.ServiceUrlMinIO,
        StorageProvider.CloudflareR2 => Resources.Strings.ServiceUrlR2,
        StorageProvider.S3Compatible => Resources.Strings.ServiceUrlCustom,
        StorageProvider.AmazonS3 => Resources.Strings.ServiceUrlAws,
        StorageProvider.GoogleCloudStorage => Resources.Strings.ServiceUrlGcs,
        StorageProvider.AzureBlobStorage => Resources.Strings.ServiceUrlAzure,
        StorageProvider.WebDav => string.Format(Resources.Strings.WebDavUrlPlaceholder, SelectedWebDavPreset.UrlPattern),
        _ => Resources.Strings.ServiceUrlDerived
    };
}
