/*
 * Shows the list of saved connections and routes to the editor and import screens. Each time the
 * view activates, the list is reloaded: every connection gets a location and a credentials label,
 * and the rows are rebuilt sorted by name. Each row gets callbacks to open the editor or delete
 * it, and a confirmed delete reloads the list again. The editor receives the same collaborators
 * this view model was built with, including the optional trust prompt and license entitlements.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Evnolix.Licensing;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Application.Interactors;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Entities;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed class ConnectionsViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly BucketConnectionsInteractor _connectionsInteractor;
    private readonly ConnectionImportInteractor _importInteractor;
    private readonly DialogService _dialogService;
    private readonly IConnectionTester _connectionTester;
    private readonly IBucketLister _bucketLister;
    private readonly IServerTrustPrompt? _trustPrompt;
    private readonly ILicenseEntitlements<LicenseFeatures>? _licenseEntitlements;
    public ViewModelActivator Activator { get; } = new();
    public ObservableCollection<ConnectionListItemViewModel> Connections { get; } = [];

    public ConnectionsViewModel(
        IScreen hostScreen,
        BucketConnectionsInteractor connectionsInteractor,
        ConnectionImportInteractor importInteractor,
        DialogService dialogService,
        IConnectionTester connectionTester,
        IBucketLister bucketLister,
        IServerTrustPrompt? trustPrompt = null,
        ILicenseEntitlements<LicenseFeatures>? licenseEntitlements = null)
    {
        _licenseEntitlements = licenseEntitlements;
        _connectionTester = connectionTester;
        _bucketLister = bucketLister;
        _trustPrompt = trustPrompt;
        HostScreen = hostScreen;
        _connectionsInteractor = connectionsInteractor;
        _importInteractor = importInteractor;
        _dialogService = dialogService;

        // Passing null asks the editor for a connection without an id, while list rows pass their
        // own id.
        AddConnectionCommand = ReactiveCommand.CreateFromTask(() => NavigateToEditAsync(null));
        ImportConnectionsCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            await HostScreen.Router.Navigate.Execute(
                new ConnectionImportViewModel(HostScreen, _importInteractor)).ToTask();
        });
        LoadConnectionsCommand = ReactiveCommand.CreateFromTask(LoadConnectionsAsync);
        // The reload runs on every activation, and its subscription is disposed when the view
        // deactivates.
        this.WhenActivated(disposables =>
        {
            LoadConnectionsCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }

    public string UrlPathSegment => "connections";

    public IScreen HostScreen { get; }

    public ReactiveCommand<RxVoid, RxVoid> AddConnectionCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ImportConnectionsCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> LoadConnectionsCommand { get; }

    private async Task LoadConnectionsAsync(CancellationToken cancellationToken)
    {
        var connections = await _connectionsInteractor.GetAllAsync(cancellationToken);
        // All credential labels are computed before the list is cleared, so the secret lookups
        // finish while the old rows stay visible.
        var credentials = new Dictionary<BucketConnectionId, string>();
        foreach (var connection in connections)
        {
            // Without the secret flag, the label names the default credentials (Azure has its own
            // wording). With the flag, the store is checked: a stored secret shows the Azure auth
            // mode or "access key", and a missing one shows the secret-missing label.
            credentials[connection.Id] = connection.IsFileServer
                ? await FileServerCredentialsAsync(connection, cancellationToken)
                : !connection.HasSecret
                    ? connection.IsAzure ? Strings.AzureAuthDefaultShort : Strings.DefaultCredentials
                    : await _connectionsInteractor.HasSecretAsync(connection.Id, cancellationToken)
                    ? connection.IsAzure
                        ? new AzureAuthModeOption(connection.EffectiveAzureAuthMode).DisplayName
                        : Strings.AccessKey
                    : Strings.SecretMissing;
        }

        Connections.Clear();
        // The sort is case-insensitive, so "alpha" comes before "Beta".
        foreach (var connection in connections.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Without a bucket name the row shows the all-buckets label. With a bucket "photos"
            // and root prefix "archive" it shows "photos/archive", and with an empty prefix just
            // "photos".
            Connections.Add(new ConnectionListItemViewModel(
                connection.Id,
                connection.Name,
                connection.IsFileServer
                    ? FileServerLocation(connection)
                    : connection.BucketName.Length == 0
                        ? Strings.AllBuckets
                        : connection.RootPrefix.Length == 0
                            ? connection.BucketName
                            : connection.BucketName + "/" + connection.RootPrefix,
                connection.EffectiveServiceUrl,
                StorageProviderOption.DisplayNameOf(connection.Provider),
                credentials[connection.Id],
                id => NavigateToEditAsync(id),
                DeleteConnectionAsync,
                isEncrypted: connection.Encryption is not null));
        }
    }

    private Task NavigateToEditAsync(BucketConnectionId? connectionId)
    {
        var editor = new ConnectionEditViewModel(
            HostScreen,
            connectionId,
            _connectionsInteractor,
            _connectionTester,
            _bucketLister,
            _trustPrompt,
            _licenseEntitlements);

        return HostScreen.Router.Navigate.Execute(editor).ToTask();
    }

    /// <summary>
    /// Builds the label from the user name and the sign-in method. For example, SFTP with a
    /// password and user "deploy" gives "deploy · " followed by the password label.
    /// </summary>
    private async Task<string> FileServerCredentialsAsync(
        BucketConnection connection,
        CancellationToken cancellationToken)
    {
        // The order matters: SFTP with a private key, an anonymous FTP user, or WebDAV without a
        // user name each get a specific label, and every other case falls back to the password
        // label.
        var method = connection.Provider switch
        {
            StorageProvider.Sftp when connection.EffectiveSftpAuthMode == SftpAuthMode.PrivateKey => Strings.SftpAuthPrivateKey,
            StorageProvider.Ftp when FileServers.IsAnonymousFtpUser(connection.UserName) => Strings.Anonymous,
            StorageProvider.WebDav when string.IsNullOrWhiteSpace(connection.UserName) => Strings.NoSignIn,
            _ => Strings.SftpAuthPassword,
        };
        // A password is missing only when the connection says it has a secret, is not SFTP with a
        // private key, and the store has no secret. Because of short-circuiting, the store lookup
        // runs only when the first two conditions hold.
        var needsPassword = connection.HasSecret
            && (connection.Provider != StorageProvider.Sftp
                || connection.EffectiveSftpAuthMode != SftpAuthMode.PrivateKey)
            && !await _connectionsInteractor.HasSecretAsync(connection.Id, cancellationToken);
        // A missing password replaces the whole label, user name included.
        if (needsPassword)
        {
            return Strings.PasswordMissing;
        }

        return string.IsNullOrWhiteSpace(connection.UserName)
            ? method
            : connection.UserName + " · " + method;
    }

    private static string FileServerLocation(BucketConnection connection) =>
        connection.Provider == StorageProvider.WebDav
            ? Uri.TryCreate(connection.ServiceUrl, UriKind.Absolute, out var address)
                ? address.AbsolutePath
                : connection.ServiceUrl ?? ""
            : string.IsNullOrWhiteSpace(connection.RootPath)
                ? Strings.HomeFolder
                : connection.RootPath;

    /// <summary>
    /// Nothing is deleted unless the destructive confirmation dialog returns true.
    /// </summary>
    private async Task DeleteConnectionAsync(BucketConnectionId id, string name)
    {
        var confirmed = await _dialogService.Confirm.Handle(new ConfirmationRequest(
            Strings.DeleteTitle,
            string.Format(Strings.DeleteMessage, name),
            IsDestructive: true)).ToTask();

        if (!confirmed)
        {
            return;
        }

        // The deletion and reload are not tied to any command, so no cancellation token is
        // available here. The list is reloaded directly rather than through the load command.
        await _connectionsInteractor.DeleteAsync(id, CancellationToken.None);
        await LoadConnectionsAsync(CancellationToken.None);
    }
}
