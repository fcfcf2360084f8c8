namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>
/// Why a server certificate was not trusted — carried on the exception, because the failure and its
/// recovery are different things.
/// </summary>
public enum ServerTrustFailure
{
    /// <summary>Not the certificate-refusal path at all. The port accepted the TCP connection, the server
    /// then declared no encryption, and the operator declined to force one.</summary>
    Unknown = 0,

    /// <summary>The operator declined, or no prompt was available. Asking again with accept-unverified
    /// enabled may succeed.</summary>
    Rejected = 1,

    /// <summary>The certificate differs from the one approved before. Asking again cannot help — it is
    /// always declined until the operator deletes the stale approval.</summary>
    Changed = 2,
}
