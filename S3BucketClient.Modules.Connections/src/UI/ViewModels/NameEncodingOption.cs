/*
 * Provides one display option for each encryption name encoding, in declaration order, with a
 * localized name for each. The list is built once through the static property, so pickers share
 * the same instances.
 */
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed record NameEncodingOption(S3BucketClient.Modules.Connections.Contracts.EncryptionNameEncoding Encoding)
{
    public static IReadOnlyList<NameEncodingOption> All { get; } =
        Enum.GetValues<S3BucketClient.Modules.Connections.Contracts.EncryptionNameEncoding>()
            .Select(encoding => new NameEncodingOption(encoding))
            .ToList();

    /// <summary>
    /// Base64 and Base32768 have their own labels, and every other value, Base32 included, falls
    /// back to the Base32 label.
    /// </summary>
    public string DisplayName => Encoding switch
    {
        S3BucketClient.Modules.Connections.Contracts.EncryptionNameEncoding.Base64 => Strings.NameEncodingBase64,
        S3BucketClient.Modules.Connections.Contracts.EncryptionNameEncoding.Base32768 => Strings.NameEncodingBase32768,
        _ => Strings.NameEncodingBase32,
    };
}
