/*
 * Pairs each encryption name mode with a localized display label and builds one shared list
 * holding an option for every mode.
 */
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

/// <summary>
/// As a record, two options with the same mode compare equal.
/// </summary>
public sealed record NameModeOption(S3BucketClient.Modules.Connections.Contracts.EncryptionNameMode Mode)
{
    /// <summary>
    /// One option per enum value, in declaration order.
    /// </summary>
    public static IReadOnlyList<NameModeOption> All { get; } =
        Enum.GetValues<S3BucketClient.Modules.Connections.Contracts.EncryptionNameMode>()
            .Select(mode => new NameModeOption(mode))
            .ToList();

    public string DisplayName => Mode switch
    {
        S3BucketClient.Modules.Connections.Contracts.EncryptionNameMode.Obfuscate => Strings.NameModeObfuscate,
        S3BucketClient.Modules.Connections.Contracts.EncryptionNameMode.Off => Strings.NameModeOff,
        _ => Strings.NameModeStandard,
    };
}
