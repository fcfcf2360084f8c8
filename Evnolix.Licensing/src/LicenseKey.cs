/*
 * Validates and holds a license key. TryCreate trims the input and accepts only 1 to 256
 * characters with no inner whitespace, From throws instead of returning false, and ToString shows
 * only the masked form.
 */
using System;
using System.Linq;

namespace Evnolix.Licensing;

public readonly record struct LicenseKey
{
    private const int MaxLength = 256;

    public string Value { get; }

    private LicenseKey(string value) => Value = value;

    public static bool TryCreate(string? input, out LicenseKey licenseKey)
    {
        var value = input?.Trim() ?? string.Empty;

        if (value.Length is 0 or > MaxLength || value.Any(char.IsWhiteSpace))
        {
            licenseKey = default;
            return false;
        }

        licenseKey = new LicenseKey(value);
        return true;
    }

    public static LicenseKey From(string value) =>
        TryCreate(value, out var licenseKey)
            ? licenseKey
            : throw new ArgumentException("Invalid license key format.", nameof(value));

    /// <summary>
    /// Example: "ABCD1234" becomes eight bullets plus "1234"; a key of four characters or fewer
    /// shows only bullets, one per character.
    /// </summary>
    public string Masked => Value.Length > 4
        ? "••••••••" + Value[^4..]
        : new string('•', Value.Length);

    public override string ToString() => Masked;
}
