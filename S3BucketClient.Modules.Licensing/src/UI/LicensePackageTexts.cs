/*
 * Maps the licensing package's fixed English texts to this module's resource strings, and passes
 * any unknown text through unchanged. The lookup is offered both as the Translate method and as a
 * binding converter.
 */
using System.Resources;
using Avalonia.Data.Converters;
using S3BucketClient.Modules.Licensing.Resources;

namespace S3BucketClient.Modules.Licensing.UI;

internal static class LicensePackageTexts
{
    /// <summary>
    /// Values are factories, so each lookup reads the resource string at that moment rather than
    /// once at startup. Keys must match the package text exactly, including the ellipsis character.
    /// </summary>
    private static readonly Dictionary<string, Func<string>> Known = new(StringComparer.Ordinal)
    {
        ["Active"] = () => Strings.StateActive,
        ["Expired"] = () => Strings.StateExpired,
        ["Needs online check"] = () => Strings.StateNeedsCheck,
        ["Inactive"] = () => Strings.StateInactive,
        ["Free version"] = () => Strings.StateFree,
        ["Activating license…"] = () => Strings.Activating,
        ["Checking license…"] = () => Strings.Checking,
        ["Deactivating license…"] = () => Strings.Deactivating,
        ["Deactivate license"] = () => Strings.DeactivateTitle,
        ["Deactivate the license on this computer? You can then activate it on another computer."] = () => Strings.DeactivateMessage,
    };

    /// <summary>
    /// A null value is returned as null without a lookup, because a Dictionary key cannot be null.
    /// </summary>
    public static IValueConverter Converter { get; } = new FuncValueConverter<string?, string?>(
        text => text is null ? null : Translate(text));

    /// <summary>Package default strings are English; callers that cannot bind <see cref="Converter"/> use this bridge.</summary>
    public static string Translate(string text) =>
        Known.TryGetValue(text, out var get) ? get() : text;
}

public static class LicenseTextConverters
{
    /// <summary>
    /// Gives public access to the internal class's converter; each read returns the same shared
    /// instance.
    /// </summary>
    public static IValueConverter Translate => LicensePackageTexts.Converter;
}
