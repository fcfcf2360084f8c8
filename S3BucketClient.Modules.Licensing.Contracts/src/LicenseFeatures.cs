namespace S3BucketClient.Modules.Licensing.Contracts;

/// <summary>
/// What the current license allows. The licensing module maps an active license to <see cref="Pro"/> and every
/// other state to <see cref="Free"/>; the feature modules read only these flags.
/// </summary>
public sealed record LicenseFeatures(
    bool CanUseAdvancedSync,
    bool CanCustomizeShareLinks,
    bool CanManageVersions,
    bool CanBrowsePointInTime,
    bool CanWriteEncrypted,
    bool CanEditObjectProperties,
    bool CanMount)
{
    /// <summary>No licensed feature.</summary>
    public static LicenseFeatures Free { get; } = new(false, false, false, false, false, false, false);

    /// <summary>Every licensed feature.</summary>
    public static LicenseFeatures Pro { get; } = new(true, true, true, true, true, true, true);

    /// <summary>Filled into the modules' "needs a license" messages: where a license is activated.</summary>
    public static string ActivationHint => Resources.Strings.ActivationHint;
}
