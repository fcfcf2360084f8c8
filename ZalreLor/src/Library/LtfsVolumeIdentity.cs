/*
 * Reads the UUID of the LTFS volume mounted at a path from its extended attributes, the
 * "user."-prefixed name first. Null when the volume does not show it.
 */
namespace ZalreLor.Library;

public static class LtfsVolumeIdentity
{
    public static string? TryRead(string mountPoint) =>
        LtfsXattr.TryGet(mountPoint, "user.ltfs.volumeUUID") ?? LtfsXattr.TryGet(mountPoint, "ltfs.volumeUUID");
}
