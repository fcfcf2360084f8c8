/*
 * Reads a single extended attribute from a path, such as a file on a mounted LTFS tape, and
 * returns it as a string or null. TryGet first consults a reader installed with UseReader for the
 * current async flow; otherwise it calls libc getxattr, on Linux only. The native entry point is
 * tried through libc.so.6 and falls back to the generic libc name once, and that choice is cached
 * for the process.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZalreLor.Library
{
    public static class LtfsXattr
    {
        [DllImport("libc.so.6", EntryPoint = "getxattr", SetLastError = true)]
        private static extern nint getxattr_glibc(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            byte[] value, nuint size);

        [DllImport("libc", EntryPoint = "getxattr", SetLastError = true)]
        private static extern nint getxattr_libc(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            byte[] value, nuint size);

        // per-call DllImport fallback: try glibc's libc.so.6 first, switch to the
        // generic libc on DllNotFoundException, remember the answer, never re-probe
        private static volatile bool _useGenericLibc;

        /// <summary>
        /// Once the flag is set, every later call goes straight to the generic import; both imports
        /// bind the same getxattr symbol with identical signatures.
        /// </summary>
        private static nint getxattr(string path, string name, byte[] value, nuint size)
        {
            if (!_useGenericLibc)
            {
                try
                {
                    return getxattr_glibc(path, name, value, size);
                }
                catch (DllNotFoundException)
                {
                    _useGenericLibc = true;
                }
            }
            return getxattr_libc(path, name, value, size);
        }

        // scoped reader override: inside UseReader, TryGet asks the given reader
        // instead of calling getxattr; with no reader set TryGet keeps its native
        // behaviour. The previous reader is restored when the scope is disposed
        private static readonly AsyncLocal<Func<string, string, string?>?> ScopedReader = new();

        /// <summary>
        /// Holds the reader that was active before UseReader, so disposing restores it. Nested
        /// scopes must be disposed innermost first for each earlier reader to come back.
        /// </summary>
        sealed class ReaderScope : IDisposable
        {
            Func<string, string, string?>? _previous;

            public ReaderScope(Func<string, string, string?>? previous) { _previous = previous; }

            public void Dispose() { ScopedReader.Value = _previous; }
        }

        public static IDisposable UseReader(Func<string, string, string?> reader)
        {
            ArgumentNullException.ThrowIfNull(reader);
            Func<string, string, string?>? previous = ScopedReader.Value;
            // The AsyncLocal value flows into code awaited from here on, but a value set inside an
            // async method does not flow back to that method's caller.
            ScopedReader.Value = reader;
            return new ReaderScope(previous);
        }

        // null when the attribute is absent, empty, or unreadable — never throws out
        public static string? TryGet(string path, string name)
        {
            Func<string, string, string?>? reader = ScopedReader.Value;
            if (reader != null)
            {
                // Exceptions from the installed reader are swallowed so TryGet keeps its
                // never-throw contract.
                try { return reader(path, name); }
                catch (Exception) { return null; }
            }
            if (!OperatingSystem.IsLinux())
                return null;

            try
            {
                byte[] buf = new byte[128]; // LTFS uuid strings are 33 bytes
                // getxattr returns -1 on failure, including a value longer than the 128-byte
                // buffer, so an oversized attribute reads as null; 0 means an empty value, which
                // is also null.
                nint ret = getxattr(path, name, buf, (nuint)buf.Length);
                if (ret <= 0)
                    return null;
                // Trailing NULs are dropped for values stored with a terminating NUL.
                return Encoding.UTF8.GetString(buf, 0, (int)ret).TrimEnd('\0');
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
