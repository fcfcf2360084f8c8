/*
 * Maps a mount point to its volume UUID as a string.
 */
namespace ZalreLor.Library;

public interface IVolumeIdentitySource
{
    string GetVolumeUuid(string mountPoint);
}
