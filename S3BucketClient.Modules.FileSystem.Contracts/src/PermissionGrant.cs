namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>One line in an object's ACL, in terms every driver can produce: who, and what they may do.</summary>
public sealed record PermissionGrant(GranteeKind Kind, string? Identifier, string? DisplayName, ObjectPermission Permission);
