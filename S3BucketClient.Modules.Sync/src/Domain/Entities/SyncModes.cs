namespace S3BucketClient.Modules.Sync.Domain.Entities;

/// <summary>
/// Mode questions routed through one place, so every caller answers them the
/// same way.
/// </summary>
public static class SyncModes
{
    /// <summary>Writes remote objects and prefixes. False for COPY FROM SERVER and the server-to-local mirror.</summary>
    public static bool WritesRemote(this SyncMode mode) =>
        mode is SyncMode.CopyLocalToRemote or SyncMode.MirrorLocalToRemote or SyncMode.TwoWay;

    /// <summary>Writes local files and folders. False for both local-to-server modes.</summary>
    public static bool WritesLocal(this SyncMode mode) =>
        mode is SyncMode.CopyRemoteToLocal or SyncMode.MirrorRemoteToLocal or SyncMode.TwoWay;

    /// <summary>Removes things on its own destination. False for every additive mode.</summary>
    public static bool Deletes(this SyncMode mode) =>
           mode == SyncMode.MirrorLocalToRemote
        || mode == SyncMode.MirrorRemoteToLocal
        || mode == SyncMode.TwoWay;
}
