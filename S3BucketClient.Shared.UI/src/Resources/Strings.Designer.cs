#nullable enable
namespace S3BucketClient.Shared.UI.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public class Strings {
        private static global::System.Resources.ResourceManager? resourceMan;

        internal Strings() {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("S3BucketClient.Shared.UI.Resources.Strings", typeof(Strings).Assembly);

        public static global::System.Globalization.CultureInfo? Culture { get; set; }

        /// <summary>
        ///   Looks up a localized string similar to Cancel..
        /// </summary>
        public static string Cancel => ResourceManager.GetString("Cancel", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to OK..
        /// </summary>
        public static string Ok => ResourceManager.GetString("Ok", Culture)!;

        /// <summary>
        ///   Looks up a localized string similar to System default..
        /// </summary>
        public static string SystemDefaultLanguage => ResourceManager.GetString("SystemDefaultLanguage", Culture)!;
    }
}
