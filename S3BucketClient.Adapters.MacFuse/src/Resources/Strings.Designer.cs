#nullable enable
namespace S3BucketClient.Adapters.MacFuse.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public class Strings {
        private static global::System.Resources.ResourceManager? resourceMan;

        internal Strings() {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("S3BucketClient.Adapters.MacFuse.Resources.Strings", typeof(Strings).Assembly);

        public static global::System.Globalization.CultureInfo? Culture { get; set; }

        /// <summary>
        ///   Looks up a localized string similar to Mounts the bucket as a macOS volume through {0}..
        /// </summary>
        public static string Description => ResourceManager.GetString("Description", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to {0} mounting is only available on macOS..
        /// </summary>
        public static string MacOsOnly => ResourceManager.GetString("MacOsOnly", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to An empty folder; the volume mounts over it..
        /// </summary>
        public static string MountPointHint => ResourceManager.GetString("MountPointHint", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to Requires {0}, which is not installed..
        /// </summary>
        public static string NotInstalled => ResourceManager.GetString("NotInstalled", Culture)!;
    }
}
