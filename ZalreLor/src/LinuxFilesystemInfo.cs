/*
 * Reads free space, total size and read-only state for a mount point. It combines statvfs with the
 * "ro" option from /proc/self/mountinfo, and treats a full filesystem as read-only too.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Tmds.Linux;

namespace ZalreLor;

/// <summary>
/// Linux filesystem information using statvfs
/// </summary>
public static class LinuxFilesystemInfo
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// SetLastError keeps errno readable after a failed call.
    /// </summary>
    [DllImport("libc", EntryPoint = "statvfs", SetLastError = true)]
    private static extern int statvfs(string path, out statvfs buf);

    /// <summary>
    /// Gets filesystem information for a given path
    /// </summary>
    /// <param name="mountPoint">The path to check</param>
    /// <returns>Tuple of (success, availableBytes, totalBytes, freePercentage, isReadOnly)</returns>
    public static (bool success, ulong availableBytes, ulong totalBytes, double freePercentage, bool isReadOnly) GetFilesystemInfo(string mountPoint)
    {
        var result = statvfs(mountPoint, out var stat_fs);
        if (result != 0)
        {
            // On failure every value is zero or false, so callers must check success first.
            return (false, 0, 0, 0, false);
        }

        // Sizes are block counts times the fragment size, e.g. 1000 blocks × 4096 = 4,096,000
        // bytes; f_bavail counts only blocks open to unprivileged users.
        var totalBytes = (ulong)stat_fs.f_blocks * (ulong)stat_fs.f_frsize;
        var availableBytes = (ulong)stat_fs.f_bavail * (ulong)stat_fs.f_frsize;
        // E.g. 1,024,000 free of 4,096,000 gives 25.0; a zero total gives 0 instead of dividing by
        // zero.
        var freePercentage = totalBytes > 0 ? (double)availableBytes / totalBytes * 100.0 : 0;

        // The mount counts as read-only if statvfs reports ST_RDONLY, if mountinfo
        // lists the "ro" option, or if a known, positive total has no space left.
        var isReadOnly = ((long)(ulong)stat_fs.f_flag & LibC.ST_RDONLY) != 0;
        var mountInfoConfirms = mountInfoSaysReadOnly(mountPoint);

        // A zero total does not count as full, so an unknown size alone never marks the mount
        // read-only.
        var noSpaceRemaining = totalBytes > 0 && availableBytes == 0;

        var combinedIsReadOnly = isReadOnly || mountInfoConfirms || noSpaceRemaining;

        if (combinedIsReadOnly)
        {
            Log.Debug("RO detected for {MountPoint} (statvfs={Statvfs}, mountinfo={MountInfo}, noSpace={NoSpace}, free={Free}/{Total})", mountPoint, isReadOnly, mountInfoConfirms, noSpaceRemaining, availableBytes, totalBytes);
        }

        return (true, availableBytes, totalBytes, freePercentage, combinedIsReadOnly);
    }

    /// <summary>
    /// Checks whether /proc/self/mountinfo lists the mount point with the "ro" option.
    /// The mountinfo entry's mount point is compared with (trailing slashes ignored) the target path,
    /// and its per-mount options are scanned for the "ro" token.
    /// </summary>
    private static bool mountInfoSaysReadOnly(string mountPoint)
    {
        try
        {
            // "/mnt/tape/" becomes "/mnt/tape"; "/" trims to empty and is restored to "/", so the
            // root still matches.
            var normalizedTarget = mountPoint.TrimEnd('/');
            if (normalizedTarget.Length == 0)
            {
                normalizedTarget = "/";
            }

            using var reader = new StreamReader("/proc/self/mountinfo");
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // https://www.kernel.org/doc/Documentation/filesystems/proc.txt (ID-parent-dev-root-path-opts
                // -tag- fs-type-source-superopts) - mount point is the 5th space-delimited field, options are the 6th.
                var fields = line.Split(' ');
                // Lines with too few fields are skipped, not treated as errors.
                if (fields.Length < 6)
                {
                    continue;
                }

                var normalizedMountPoint = fields[4].TrimEnd('/');
                if (normalizedMountPoint.Length == 0)
                {
                    normalizedMountPoint = "/";
                }

                // The comparison is ordinal, so case and exact characters must match.
                if (!string.Equals(normalizedMountPoint, normalizedTarget, StringComparison.Ordinal))
                {
                    continue;
                }

                var mountOptions = fields[5].Split(',');
                // Only the first matching entry is checked, and only the exact token "ro" counts;
                // "rw" or "ro," prefixes inside other tokens do not.
                return Array.IndexOf(mountOptions, "ro") >= 0;
            }
        }
        catch (Exception ex)
        {
            // Any read or parse error is logged at trace level and reported as not read-only.
            Log.Trace(ex, "mountInfoSaysReadOnly: unable to read /proc/self/mountinfo for {MountPoint}", mountPoint);
        }

        return false;
    }
}
