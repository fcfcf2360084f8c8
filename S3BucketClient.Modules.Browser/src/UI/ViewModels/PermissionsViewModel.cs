using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
namespace S3BucketClient.Modules.Browser.UI.ViewModels;
/// <summary>
/// A permission selection, with its label, for the add-grant form.
/// </summary>
public sealed record PermissionOption(ObjectPermission Value, string Label)
{
    /// <summary>
    /// Every permission in presentation order.
    /// </summary>
    public static IReadOnlyList<PermissionOption> All { get; } =
    [
        new(ObjectPermission.Read, Strings.PermissionRead),
        new(ObjectPermission.ReadAcl, Strings.PermissionReadAcl),
        new(ObjectPermission.WriteAcl, Strings.PermissionWriteAcl),
        new(ObjectPermission.FullControl, Strings.PermissionFullControl),
        new(ObjectPermission.Write, Strings.PermissionWrite)
    ];
    /// <summary>
    /// Resolves the option for a provider permission.
    /// </summary>
    public static PermissionOption For(ObjectPermission value) =>
        All.First(option => option.Value == value);
    /// <inheritdoc />
    public override string ToString() => Label;
}
/// <summary>
/// A kind of grantee, with the hint for the extra identifier it needs.
/// </summary>
public sealed record GranteeKindOption(
    GranteeKind Value,
    string Label,
    string? IdentifierHint)
{
    /// <summary>
    /// Every grantee kind in presentation order.
    /// </summary>
    public static IReadOnlyList<GranteeKindOption> All { get; } =
    [
        new(GranteeKind.AllUsers, Strings.GranteeEveryone, null),
        new(GranteeKind.AuthenticatedUsers, Strings.GranteeAnyAws, null),
        new(GranteeKind.CanonicalUser, Strings.GranteeCanonical, Strings.GranteeCanonicalHint),
        new(GranteeKind.EmailAddress, Strings.GranteeEmail, Strings.GranteeEmailHint),
        new(GranteeKind.LogDelivery, Strings.GranteeLogDelivery, null)
    ];
    /// <summary>
    /// Whether the kind needs the extra identifier.
    /// </summary>
    public bool NeedsIdentifier => IdentifierHint is not null;
    /// <inheritdoc />
    public override string ToString() => Label;
}
/// <summary>
/// Edits who can access one object — loaded from, and written back to,
/// the provider's access control policy.
/// </summary>
public sealed class PermissionsViewModel : ViewModelBase
{
    private readonly IBucketFileSystem _fileSystem;
    private readonly bool _isEditingLicensed;
    private readonly Subject<bool> _closeRequested = new();
    private string? _ownerId;
    private string? _ownerDisplayName;

    /// <summary>
    /// Initializes a new instance of the <see cref="PermissionsViewModel"/> class.
    /// </summary>
    public PermissionsViewModel(
        IBucketFileSystem fileSystem,
        FileSystemEntry file,
        bool isEditingLicensed = true)
    {
        _fileSystem = fileSystem;
        _isEditingLicensed = isEditingLicensed;
        FilePath = file.Path;
        Title = string.Format(Strings.PermissionsTitle, file.Name);
        // Every Clear or Add to the list recomputes the summary, and rows added later get their
        // change handler here.
        Grants.CollectionChanged += OnGrantsChanged;
        // Presets and Save are disabled while a load or save is running, as well as when editing
        // is not allowed.
        var isEditingAllowed = this.WhenAnyValue(
            permissions => permissions.CanEdit,
            permissions => permissions.IsBusy,
            (canEditNow, isBusy) => canEditNow && !isBusy);
        // Add is enabled when the kind needs no identifier, or when a non-blank identifier has
        // been typed. Unlike Save, it is not blocked while busy.
        var isGrantAddable = this.WhenAnyValue(
            permissions => permissions.CanEdit,
            permissions => permissions.NewGranteeKind,
            permissions => permissions.NewGranteeIdentifier,
            (canEditNow, kind, identifier) =>
                canEditNow && (!kind.NeedsIdentifier || !string.IsNullOrWhiteSpace(identifier)));
        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        // Presets keep the loaded owner and replace every grant, including any added by hand.
        MakePrivateCommand = ReactiveCommand.Create(() =>
            ApplyPreset(ObjectAccessControl.Private(_ownerId, _ownerDisplayName)), isEditingAllowed);
        MakePublicReadCommand = ReactiveCommand.Create(() =>
            ApplyPreset(ObjectAccessControl.PublicRead(_ownerId, _ownerDisplayName)), isEditingAllowed);
        MakeAuthenticatedReadCommand = ReactiveCommand.Create(() =>
            ApplyPreset(ObjectAccessControl.AuthenticatedRead(_ownerId, _ownerDisplayName)), isEditingAllowed);
        AddGrantCommand = ReactiveCommand.Create(AddGrant, isGrantAddable);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync, isEditingAllowed);
        CancelCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(false));
    }
    /// <summary>
    /// Gets the observable that completes the dialog — result <c>true</c>
    /// when the policy was saved.
    /// </summary>
    public IObservable<bool> CloseRequested => _closeRequested;
    /// <summary>
    /// Gets the dialog title.
    /// </summary>
    public string Title { get; }
    /// <summary>
    /// Gets the path of the object being edited.
    /// </summary>
    public string FilePath { get; }
    /// <summary>
    /// The selectable grantee kinds.
    /// </summary>
    public IReadOnlyList<GranteeKindOption> GranteeKindOptions => GranteeKindOption.All;
    /// <summary>
    /// The selectable permissions.
    /// </summary>
    public IReadOnlyList<PermissionOption> PermissionOptions => PermissionOption.All;
    /// <summary>
    /// The grants being edited.
    /// </summary>
    public ObservableCollection<PermissionGrantViewModel> Grants { get; } = [];
    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> MakePrivateCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> MakePublicReadCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> MakeAuthenticatedReadCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> AddGrantCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> SaveCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
    /// <summary>
    /// Gets a value indicating whether the policy is being loaded or saved.
    /// </summary>
    public bool IsBusy
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }
    /// <summary>
    /// Gets a value indicating whether the policy can be edited — false for
    /// a read-only provider or an expired license.
    /// </summary>
    public bool CanEdit
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }
    /// <summary>
    /// Gets the last error, when there was one.
    /// </summary>
    public string? ErrorText
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }
    /// <summary>
    /// Gets the display name of the owner.
    /// </summary>
    public string OwnerDisplay
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = "…";
    /// <summary>
    /// Gets the one-line description of who can access the object.
    /// </summary>
    public string AccessSummary
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = Strings.Loading;
    /// <summary>
    /// Gets a value indicating whether "everyone" can access it.
    /// </summary>
    public bool IsPublic
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }
    /// <summary>
    /// Gets or sets the grantee kind of the grant being added.
    /// </summary>
    public GranteeKindOption NewGranteeKind
    {
        get;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            // The hint and identifier visibility are derived from the kind, so they must be raised
            // whenever the kind changes.
            this.RaisePropertyChanged(nameof(NewGranteeIdentifierHint));
            this.RaisePropertyChanged(nameof(NewGranteeNeedsIdentifier));
        }
    } = GranteeKindOption.All[0];
    /// <summary>
    /// Gets a value indicating whether the grant being added needs an extra identifier.
    /// </summary>
    public bool NewGranteeNeedsIdentifier => NewGranteeKind.NeedsIdentifier;
    /// <summary>
    /// Gets the hint of the grant being added's identifier, empty when none is needed.
    /// </summary>
    public string NewGranteeIdentifierHint => NewGranteeKind.IdentifierHint ?? "";
    /// <summary>
    /// Gets or sets the identifier — an email address, canonical user id,
    /// or log-delivery group URI — of the grant being added.
    /// </summary>
    public string? NewGranteeIdentifier
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    /// <summary>
    /// Gets or sets the permission of the grant being added.
    /// </summary>
    public PermissionOption NewPermission
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = PermissionOption.All[0];
    /// <summary>
    /// Gets the access control the grant list describes.
    /// </summary>
    public ObjectAccessControl ToAccessControl() => new(
        OwnerId: _ownerId,
        OwnerDisplayName: _ownerDisplayName,
        Grants: [..Grants.Select(grant => grant.ToGrant())]);
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            var accessControl = await _fileSystem.GetAccessControlAsync(FilePath, CancellationToken.None);
            // Owner fields must be set before ApplyPreset, because each grant row receives
            // _ownerId when it is built.
            _ownerId = accessControl.OwnerId;
            _ownerDisplayName = accessControl.OwnerDisplayName;
            // The owner shown falls back from display name, to id, to Unknown.
            OwnerDisplay = accessControl.OwnerDisplayName ?? accessControl.OwnerId ?? Strings.Unknown;
            ApplyPreset(accessControl);
            // CanEdit is set only after a successful load, so after a failed load the presets and
            // Save stay disabled.
            CanEdit = !_fileSystem.IsReadOnly && _isEditingLicensed;
            if (_fileSystem.IsReadOnly)
            {
                ErrorText = Strings.PermissionsReadOnly;
            }
            else if (!_isEditingLicensed)
            {
                ErrorText = string.Format(
                    Strings.PermissionsLicense,
                    LicenseFeatures.ActivationHint);
            }
        }
        catch (FileSystemException exception)
        {
            // A failed load leaves the grant list and owner as they were. The summary shows
            // NotAvailable when the provider does not support access control, and Unknown for any
            // other error.
            AccessSummary = exception.Error == FileSystemError.NotSupported
                ? Strings.NotAvailable
                : Strings.Unknown;
            ErrorText = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
    private async Task SaveAsync()
    {
        // Even when invoked directly, this returns without saving while editing is not allowed.
        if (!CanEdit)
        {
            return;
        }
        IsBusy = true;
        ErrorText = null;
        try
        {
            await _fileSystem.SetAccessControlAsync(FilePath, ToAccessControl(), CancellationToken.None);
            // The dialog closes with true only once the provider has accepted the policy. On
            // FileSystemException it stays open and shows the message.
            _closeRequested.OnNext(true);
        }
        catch (FileSystemException exception)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
    private void ApplyPreset(ObjectAccessControl accessControl)
    {
        // Replacing the list raises a summary update for the clear and for each added grant.
        Grants.Clear();
        foreach (var grant in accessControl.Grants)
        {
            // The row gets RemoveGrant as a callback, so it can remove itself from this list.
            Grants.Add(new PermissionGrantViewModel(grant, _ownerId, RemoveGrant));
        }
    }
    private void AddGrant()
    {
        // Kinds without an identifier always get null, so two Everyone grants with the same
        // permission compare equal. A required identifier is trimmed, so padded input matches an
        // existing grant.
        var identifier = NewGranteeKind.NeedsIdentifier ? NewGranteeIdentifier?.Trim() : null;
        var grant = new PermissionGrant(NewGranteeKind.Value, identifier, null, NewPermission.Value);
        // Loaded grants can carry a display name, but a new grant never does, so the name is
        // cleared before the record comparison. Without that, a grant already in the list would
        // not be seen as a duplicate. A duplicate is ignored and the typed identifier is kept.
        if (Grants.Any(existing => existing.ToGrant() with { DisplayName = null } == grant))
        {
            return;
        }
        Grants.Add(new PermissionGrantViewModel(grant, _ownerId, RemoveGrant));
        // The identifier is cleared only after a grant is actually added.
        NewGranteeIdentifier = null;
    }
    private void RemoveGrant(PermissionGrantViewModel grant) => Grants.Remove(grant);
    private void OnGrantsChanged(
        object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        // Collection events can arrive without an item list, so a missing list is treated as
        // empty.
        foreach (var old in e.OldItems?.OfType<PermissionGrantViewModel>() ??
            [])
        {
            old.PropertyChanged -= OnGrantPropertyChanged;
        }
        foreach (var added in e.NewItems?.OfType<PermissionGrantViewModel>() ??
            [])
        {
            added.PropertyChanged += OnGrantPropertyChanged;
        }
        UpdateSummary();
    }
    private void OnGrantPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e) => UpdateSummary();
    private void UpdateSummary()
    {
        // A public grant counts only with Read or FullControl. A public Write, ReadAcl or WriteAcl
        // grant leaves IsPublic false.
        IsPublic = Grants.Any(grant => grant.IsPublic && IsReadAccess(grant));
        // Only canonical-user and email grants other than the owner are counted. Group and
        // log-delivery grants are not.
        var others = Grants.Count(grant => !grant.IsOwner &&
            grant.Kind is GranteeKind.CanonicalUser or GranteeKind.EmailAddress);
        // Precedence is public, then any-authenticated-user read, then the count of named users,
        // then private. For example, owner FullControl plus two Email grants gives others = 2, and
        // the plural "shared with" text.
        AccessSummary = IsPublic
            ? Strings.AccessPublic
            : Grants.Any(grant => grant.Kind == GranteeKind.AuthenticatedUsers && IsReadAccess(grant))
                ? Strings.AccessAuthenticated
                : others > 0
                    ? Plural.Format(
                        others,
                        Strings.SharedWith_One,
                        Strings.SharedWith_Few,
                        Strings.SharedWith_Many)
                    : Strings.AccessPrivate;
    }

    /// <summary>
    /// Read access means Read or FullControl. Write, ReadAcl and WriteAcl alone do not let anyone
    /// read the object.
    /// </summary>
    internal static bool IsReadAccess(PermissionGrantViewModel grant) =>
        grant.Permission.Value is ObjectPermission.Read or ObjectPermission.FullControl;
}
