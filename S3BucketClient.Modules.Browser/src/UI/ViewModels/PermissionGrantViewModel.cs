/*
 * Holds one editable ACL grant. The grantee fields are fixed from the given PermissionGrant, and
 * only Permission changes, chosen from the shared option list. ToGrant rebuilds a grant from the
 * current values. Removing the row is left to its owner through the onRemove callback, which
 * receives this row.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>One row of the object ACL editor: a grantee with its permission.</summary>
public sealed class PermissionGrantViewModel : ViewModelBase
{
    /// <summary>
    /// Set in the constructor through the Permission property, so it is not null after
    /// construction.
    /// </summary>
    private PermissionOption _permission = null!;

    public PermissionGrantViewModel(
        PermissionGrant grant,
        string? ownerId,
        Action<PermissionGrantViewModel> onRemove)
    {
        Kind = grant.Kind;
        Identifier = grant.Identifier;
        DisplayName = grant.DisplayName;
        Permission = PermissionOption.For(grant.Permission);
        // The owner is a canonical-user grant whose identifier equals ownerId. A null identifier
        // never counts, even when ownerId is null too.
        IsOwner = grant.Kind == GranteeKind.CanonicalUser && grant.Identifier is not null && grant.Identifier == ownerId;
        RemoveCommand = ReactiveCommand.Create(() => onRemove(this));
    }

    public GranteeKind Kind { get; }

    public string? Identifier { get; }

    public string? DisplayName { get; }

    public bool IsOwner { get; }

    public bool IsPublic => Kind == GranteeKind.AllUsers;

    /// <summary>The grantee, human readable; for accounts the display name, else its identifier.</summary>
    public string GranteeDisplay => Kind switch
    {
        GranteeKind.AllUsers => Strings.GranteeEveryone,
        GranteeKind.AuthenticatedUsers => Strings.GranteeAnyAws,
        GranteeKind.LogDelivery => Strings.GranteeLogDelivery,
        _ when IsOwner => string.Format(Strings.OwnerSuffix, DisplayName ?? Strings.Owner),
        _ => DisplayName ?? Identifier ?? Strings.UnknownAccount,
    };

    /// <summary>The identifier below the name, for account and e-mail grantees.</summary>
    public string? GranteeDetail => Kind is GranteeKind.CanonicalUser or GranteeKind.EmailAddress
        ? Identifier
        : null;

    /// <summary>
    /// Every row returns the same option list, PermissionOption.All.
    /// </summary>
    public IReadOnlyList<PermissionOption> PermissionOptions => PermissionOption.All;

    public PermissionOption Permission
    {
        get => _permission;
        set => this.RaiseAndSetIfChanged(ref _permission, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> RemoveCommand { get; }

    /// <summary>
    /// Only the permission can differ from the original grant; kind, identifier and display name
    /// are copied unchanged.
    /// </summary>
    public PermissionGrant ToGrant() => new(Kind, Identifier, DisplayName, Permission.Value);
}
