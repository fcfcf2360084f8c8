/*
 * Provides one display option for each encryption choice, with a localized name, in declaration
 * order, so a picker can bind to the full list.
 */
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed record EncryptionChoiceOption(EncryptionChoice Choice)
{
    public static IReadOnlyList<EncryptionChoiceOption> All { get; } =
        Enum.GetValues<EncryptionChoice>().Select(choice => new EncryptionChoiceOption(choice)).ToList();

    /// <summary>
    /// Any value other than New or Existing is shown as the disabled label.
    /// </summary>
    public string DisplayName => Choice switch
    {
        EncryptionChoice.New => Strings.EncryptionChoiceNew,
        EncryptionChoice.Existing => Strings.EncryptionChoiceExisting,
        _ => Strings.EncryptionChoiceDisabled,
    };
}
