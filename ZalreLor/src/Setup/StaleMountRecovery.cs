/*
 * Detects at startup whether the mount path is still listed in the kernel mount table but can no
 * longer be read, and if so detaches it. ClearIfStale consults /proc/self/mounts through
 * isMountPoint and then probes the directory with isAccessible. Only a path that is listed but
 * unreadable gets unmounted. run launches the unmount tools in a fixed order, and the mount table
 * is checked again afterwards to confirm the mount is gone. Every failure is logged rather than
 * thrown, so startup continues either way.
 */
using System.Diagnostics;
using NLog;

namespace ZalreLor.Setup;

/// <summary>
/// Clears a mount point left behind by a previous process that died without unmounting.
/// </summary>
public static class StaleMountRecovery
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Clears <paramref name="mountPath"/> if it is a stale mount point. A mount that is already
    /// reachable belongs to another live instance and is left untouched.
    /// </summary>
    public static void ClearIfStale(string mountPath)
    {
        // On other platforms the call returns without doing anything, because the procfs mount
        // table and the unmount tools used here are Linux-specific.
        if (!OperatingSystem.IsLinux())
            return;

        // The path is made absolute and its trailing separator is removed so it compares equal to
        // the mount table entry; '/mnt/tape/' becomes '/mnt/tape'.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(mountPath));
        if (!isMountPoint(fullPath))
            return;

        if (isAccessible(fullPath))
        {
            Log.Warn("Mount point {Path} is already mounted and reachable — another instance may be running",
                fullPath);
            return;
        }

        Log.Warn("Mount point {Path} is a stale mount left by a previous process (not accessible) — unmounting it lazily", fullPath);
        // Each fallback runs only if the previous command exited nonzero, and the exit code and
        // output of the last attempt are the ones reported.
        var (exitCode, output) = run("umount", "-l", fullPath);
        if (exitCode != 0)
        {
            Log.Warn("umount -l {Path} exited {ExitCode}: {Output} — trying fusermount", fullPath, exitCode, output);
            (exitCode, output) = run("fusermount3", "-uz", fullPath);
            if (exitCode != 0)
                (exitCode, output) = run("fusermount", "-uz", fullPath);
        }

        // A zero exit code alone is not trusted; the path must also have vanished from the mount
        // table.
        if (exitCode == 0 && !isMountPoint(fullPath))
            Log.Info("Stale mount on {Path} removed", fullPath);
        else
            Log.Error("Could not remove the stale mount on {Path} (exit {ExitCode}: {Output})", fullPath, exitCode, output);
    }

    /// <summary>Whether <paramref name="fullPath"/> is a mount point, from the kernel's mount table.</summary>
    private static bool isMountPoint(string fullPath)
    {
        try
        {
            // Fields are separated by spaces and the mount point is the second one. If the file
            // cannot be read, the path counts as not mounted and ClearIfStale leaves it alone.
            foreach (var line in File.ReadLines("/proc/self/mounts"))
            {
                var fields = line.Split(' ');
                if (fields.Length > 1 && unescape(fields[1]) == fullPath)
                    return true;
            }
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Could not read /proc/self/mounts");
        }

        return false;
    }

    /// <summary>
    /// Whether the directory can be listed. Reads nothing but the first directory entry, so a
    /// healthy empty mount is also reported as accessible.
    /// </summary>
    private static bool isAccessible(string fullPath)
    {
        try
        {
            // Asking for the first entry forces a real directory read, and any exception it raises
            // counts as inaccessible.
            using var entries = Directory.EnumerateFileSystemEntries(fullPath).GetEnumerator();
            entries.MoveNext();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary><c>/proc/self/mounts</c> escapes whitespace and backslashes in its fields.</summary>
    private static string unescape(string field) =>
        field.Replace("\\040", " ").Replace("\\011", "\t").Replace("\\012", "\n").Replace("\\134", "\\");

    /// <summary>
    /// Returns -1 with a message when the command cannot start, throws, or runs past 30 seconds.
    /// Otherwise it returns the exit code with stdout and stderr joined.
    /// </summary>
    private static (int exitCode, string output) run(string command, params string[] arguments)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(command)
                {
                    RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
                }
            };
            foreach (var argument in arguments)
                process.StartInfo.ArgumentList.Add(argument);
            process.Start();
            // Standard output is read asynchronously while standard error is drained on this
            // thread, so both pipes are emptied at the same time.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEnd();
            if (!process.WaitForExit(30_000))
            {
                process.Kill();
                return (-1, "timed out after 30 s");
            }

            return (process.ExitCode, (stdout.Result + stderr).Trim());
        }
        catch (Exception exception)
        {
            return (-1, exception.Message);
        }
    }
}
