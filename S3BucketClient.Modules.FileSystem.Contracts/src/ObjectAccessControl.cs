namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>An object's ACL: its owner and the grants on it.</summary>
public sealed record ObjectAccessControl(string OwnerId, string? OwnerDisplayName, IReadOnlyList<PermissionGrant> Grants)
{
    /// <summary>An ACL that gives its object to its owner and no one else: grant nothing further.</summary>
    public static ObjectAccessControl Private(string ownerId, string? ownerDisplayName) =>
        new(ownerId, ownerDisplayName, OwnerOnly(ownerId, ownerDisplayName));

    /// <summary>The owner's grant plus read access for anyone, anonymous included.</summary>
    public static ObjectAccessControl PublicRead(string ownerId, string? ownerDisplayName) =>
        new(ownerId, ownerDisplayName,
        [
            .. OwnerOnly(ownerId, ownerDisplayName),
            new PermissionGrant(GranteeKind.AllUsers, null, null, ObjectPermission.Read),
        ]);

    /// <summary>The owner's grant plus read access for any authenticated user.</summary>
    public static ObjectAccessControl AuthenticatedRead(string ownerId, string? ownerDisplayName) =>
        new(ownerId, ownerDisplayName,
        [
            .. OwnerOnly(ownerId, ownerDisplayName),
            new PermissionGrant(GranteeKind.AuthenticatedUsers, null, null, ObjectPermission.Read),
        ]);

    /// <summary>Whether any grant is given to all users, anonymous included.</summary>
    public bool IsPublic => Grants.Any(grant => grant.Kind == GranteeKind.AllUsers);

    /// <summary>The owner's full-control grant, or none when there is no owner id.</summary>
    private static PermissionGrant[] OwnerOnly(string ownerId, string? ownerDisplayName) =>
             ownerId is null
            ? []
            : [new PermissionGrant(GranteeKind.CanonicalUser, ownerId, ownerDisplayName, ObjectPermission.FullControl)];
}
