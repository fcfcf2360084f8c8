namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// Outcome of probing whether a failure concerns the object or the session.
///
/// A tri-state rather than a bool because the probe cannot always answer — a prefix may name a pseudo-folder
/// with no object stored under that exact key, and existing is then neither confirmed nor refuted with that request.
/// </summary>
internal enum ReadCheck
{
    /// <summary>The probe was not made, or could not answer.</summary>
    NotChecked = 0,

    /// <summary>The read was permitted.</summary>
    Allowed = 1,

    /// <summary>The read was refused.</summary>
    Denied = 2,
}
