/*
 * Converts between the S3 owner-and-grants ACL shape and the neutral ObjectAccessControl model in
 * both directions. Reading maps each grant through ToGrant and drops any that return null, so a
 * list read and then written back loses those grants. Writing maps every neutral grant with no
 * filtering.
 */
using Amazon.S3;
using Amazon.S3.Model;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// Maps S3's ACL grant model — an owner plus grants to a Canonical User,
/// an email address, or one of three predefined groups — onto the neutral
/// UI model and back.
/// </summary>
internal static class S3AccessControlMapper
{
    /// <summary>
    /// These exact group URIs are matched when reading and emitted when writing, so a group grant
    /// keeps its kind across a round trip.
    /// </summary>
    private const string AllUsersUri = "http://acs.amazonaws.com/groups/global/AllUsers";
    private const string AuthenticatedUsersUri = "http://acs.amazonaws.com/groups/global/AuthenticatedUsers";
    private const string LogDeliveryUri = "http://acs.amazonaws.com/groups/s3/LogDelivery";

    /// <summary>
    /// A null grant list counts as empty. OfType removes the nulls that ToGrant returns for grants
    /// it cannot represent.
    /// </summary>
    public static ObjectAccessControl ToAccessControl(Owner? owner, IEnumerable<S3Grant>? grants) =>
        new(
            owner?.Id,
            owner?.DisplayName,
            (grants ?? [])
                .Select(ToGrant)
                .OfType<PermissionGrant>()
                .ToList());

    /// <summary>
    /// The owner is omitted whenever OwnerId is null, even if a display name is present.
    /// </summary>
    public static S3AccessControlList ToS3AccessControlList(ObjectAccessControl accessControl) => new()
    {
        Owner = accessControl.OwnerId is null
            ? null
            : new Owner { Id = accessControl.OwnerId, DisplayName = accessControl.OwnerDisplayName },
        Grants = accessControl.Grants.Select(ToS3Grant).ToList(),
    };

    /// <summary>
    /// Returns null for a permission outside the neutral vocabulary, for a
    /// missing grantee, or for a grantee the UI cannot address.
    /// </summary>
    private static PermissionGrant? ToGrant(S3Grant grant)
    {
        var permission = ToPermission(grant.Permission);
        var grantee = grant.Grantee;
        if (permission is null || grantee is null)
        {
            return null;
        }

        // The URI is checked first, so a grantee with a URI is classified only as a group. An
        // unrecognised URI yields null rather than falling through to the email or canonical-user
        // checks.
        if (!string.IsNullOrEmpty(grantee.URI))
        {
            return grantee.URI switch
            {
                AllUsersUri => new PermissionGrant(GranteeKind.AllUsers, null, null, permission.Value),
                AuthenticatedUsersUri => new PermissionGrant(GranteeKind.AuthenticatedUsers, null, null, permission.Value),
                LogDeliveryUri => new PermissionGrant(GranteeKind.LogDelivery, null, null, permission.Value),
                _ => null,
            };
        }

        // Email is tested before the canonical user, so a grantee that carries both becomes an
        // EmailAddress grant.
        if (!string.IsNullOrEmpty(grantee.EmailAddress))
        {
            return new PermissionGrant(GranteeKind.EmailAddress, grantee.EmailAddress, grantee.DisplayName, permission.Value);
        }

        if (!string.IsNullOrEmpty(grantee.CanonicalUser))
        {
            return new PermissionGrant(GranteeKind.CanonicalUser, grantee.CanonicalUser, grantee.DisplayName, permission.Value);
        }

        return null;
    }

    /// <summary>
    /// Only the two email and canonical-user arms carry an identifier. DisplayName is kept only in
    /// the fallback arm. Any kind other than the three groups and email, including CanonicalUser,
    /// becomes a canonical-user grantee.
    /// </summary>
    private static S3Grant ToS3Grant(PermissionGrant grant) => new()
    {
        Permission = ToS3Permission(grant.Permission),
        Grantee = grant.Kind switch
        {
            GranteeKind.AllUsers => new S3Grantee { URI = AllUsersUri },
            GranteeKind.AuthenticatedUsers => new S3Grantee { URI = AuthenticatedUsersUri },
            GranteeKind.LogDelivery => new S3Grantee { URI = LogDeliveryUri },
            GranteeKind.EmailAddress => new S3Grantee { EmailAddress = grant.Identifier },
            _ => new S3Grantee { CanonicalUser = grant.Identifier, DisplayName = grant.DisplayName },
        },
    };

    /// <summary>Null for a missing or unknown permission.</summary>
    private static ObjectPermission? ToPermission(S3Permission permission) => permission switch
    {
        _ when permission == S3Permission.READ => ObjectPermission.Read,
        _ when permission == S3Permission.WRITE => ObjectPermission.Write,
        _ when permission == S3Permission.READ_ACP => ObjectPermission.ReadAcl,
        _ when permission == S3Permission.WRITE_ACP => ObjectPermission.WriteAcl,
        _ when permission == S3Permission.FULL_CONTROL => ObjectPermission.FullControl,
        _ => null,
    };

    /// <summary>
    /// The fallback arm maps FullControl and any undefined enum value to FULL_CONTROL.
    /// </summary>
    private static S3Permission ToS3Permission(ObjectPermission permission) => permission switch
    {
        ObjectPermission.Read => S3Permission.READ,
        ObjectPermission.Write => S3Permission.WRITE,
        ObjectPermission.ReadAcl => S3Permission.READ_ACP,
        ObjectPermission.WriteAcl => S3Permission.WRITE_ACP,
        _ => S3Permission.FULL_CONTROL,
    };
}
