#nullable enable
namespace S3BucketClient.Adapters.WebDav.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public class Strings {
        private static global::System.Resources.ResourceManager? resourceMan;

        internal Strings() {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("S3BucketClient.Adapters.WebDav.Resources.Strings", typeof(Strings).Assembly);

        public static global::System.Globalization.CultureInfo? Culture { get; set; }

        /// <summary>
        ///   Looks up a localized string similar to Serves the bucket over WebDAV on this computer only; open its address in a file manager or a browser..
        /// </summary>
        public static string Description => ResourceManager.GetString("Description", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to &quot;{0}&quot; is neither a port nor an http:// address..
        /// </summary>
        public static string InvalidMountPoint => ResourceManager.GetString("InvalidMountPoint", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t serve WebDAV at {0}: {1}.
        /// </summary>
        public static string ListenFailed => ResourceManager.GetString("ListenFailed", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to A loopback address and port, e.g. http://127.0.0.1:8080/ (empty picks a free port)..
        /// </summary>
        public static string MountPointHint => ResourceManager.GetString("MountPointHint", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to WebDAV is served on this computer only: &quot;{0}&quot; is not a loopback address..
        /// </summary>
        public static string NotLoopback => ResourceManager.GetString("NotLoopback", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to This system has no HTTP listener to serve WebDAV with..
        /// </summary>
        public static string NotSupported => ResourceManager.GetString("NotSupported", Culture)!;
    }
}
