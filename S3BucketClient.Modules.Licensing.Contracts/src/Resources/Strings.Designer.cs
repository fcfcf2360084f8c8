#nullable enable
namespace S3BucketClient.Modules.Licensing.Contracts.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public class Strings {
        private static global::System.Resources.ResourceManager? resourceMan;

        internal Strings() {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("S3BucketClient.Modules.Licensing.Contracts.Resources.Strings", typeof(Strings).Assembly);

        public static global::System.Globalization.CultureInfo? Culture { get; set; }

        /// <summary>
        ///   Looks up a localized string similar to Activate a license under Settings → License...
        /// </summary>
        public static string ActivationHint => ResourceManager.GetString("ActivationHint", Culture)!;
    }
}
