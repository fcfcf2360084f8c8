namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>What a grantee identifies.</summary>
public enum GranteeKind
{
    /// <summary>A specific account, by canonical user ID.</summary>
    CanonicalUser,
    /// <summary>An account, by email address.</summary>
    EmailAddress,
    /// <summary>Everyone, with or without credentials.</summary>
    AllUsers,
    /// <summary>Any signed-in account.</summary>
    AuthenticatedUsers,
    /// <summary>The log-delivery group.</summary>
    LogDelivery
}
