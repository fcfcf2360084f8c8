/*
 * Describes a native FUSE library and the file paths from which it can be loaded. Two preset
 * instances carry different names, priorities and extra options.
 */
using System.Runtime.InteropServices;

namespace S3BucketClient.Adapters.MacFuse;

public sealed record MacFuseLibrary(
    string Name,
    string ProductName,
    int Priority,
    string[] Candidates,
    string[] ExtraOptions)
{
    public static MacFuseLibrary FuseT { get; } = new(
        "fuse-t",
        "FUSE-T",
        0,
        [
            "/usr/local/lib/libfuse-t.dylib",
            "/opt/homebrew/lib/libfuse-t.dylib",
            "libfuse-t.dylib"
        ],
        []);

    public static MacFuseLibrary MacFuse { get; } = new(
        "macfuse",
        "macFUSE",
        1,
        [
            "/usr/local/lib/libfuse.2.dylib",
            "/usr/local/lib/libfuse.dylib",
            "libfuse.2.dylib"
        ],
        ["noappledouble"]);

    /// <summary>
    /// Tries the candidates in array order and stops at the first one that loads. If none load,
    /// handle is zero and the result is false.
    /// </summary>
    public bool TryLoad(out nint handle)
    {
        foreach (var candidate in Candidates)
        {
            if (NativeLibrary.TryLoad(candidate, out handle))
            {
                return true;
            }
        }

        handle = nint.Zero;
        return false;
    }
}
