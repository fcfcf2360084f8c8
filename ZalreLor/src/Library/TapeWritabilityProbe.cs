/*
 * Judges from a read-only LTFS mount whether the tape could be written: the drive's write-protect
 * flag, the free and total space of the mounted volume and the volume's own read-only flag.
 */
namespace ZalreLor.Library;

public static class TapeWritabilityProbe
{
    public static TapeWritability? Read(string mountPath, bool? writeProtected, out string why)
    {
        var (success, availableBytes, totalBytes, _, isReadOnly) = LinuxFilesystemInfo.GetFilesystemInfo(mountPath);
        if (!success)
        {
            why = $"statvfs of {mountPath} failed";
            return null;
        }
        if (writeProtected is null)
        {
            why = "the drive did not report its write-protect state";
            return null;
        }

        why = string.Empty;
        if (writeProtected == true)
            return new TapeWritability(false, availableBytes, totalBytes, "cartridge is write-protected");
        if (totalBytes == 0)
            return new TapeWritability(false, availableBytes, totalBytes, "volume reports no capacity");
        if (availableBytes == 0)
            return new TapeWritability(false, availableBytes, totalBytes, "volume is full");
        return new TapeWritability(true, availableBytes, totalBytes,
            isReadOnly ? "mounted read-only for the scan; medium is writable" : "medium is writable");
    }
}
