namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// Which step of establishing a remote storage session a failure occurred in.
///
/// Recorded on the exception rather than left to the message, because the next thing that loses information
/// here is a user who sees only "could not open" and cannot say whether their bucket name was wrong, their
/// keys were rejected, or their keys are fine and simply unauthorised for the bucket.
/// </summary>
internal enum ConnectionStage
{
    /// <summary>DNS, the URL, or proxy configuration — before any request was sent (SDK ResponseUnknown).</summary>
    Endpoint = 0,

    /// <summary>The signer rejected the request — unset, revoked, or typed wrongly (401/403).</summary>
    Credentials = 1,

    /// <summary>Credentials were accepted but the operation or bucket is denied (403), or there is no such bucket.</summary>
    Access = 2,
}
