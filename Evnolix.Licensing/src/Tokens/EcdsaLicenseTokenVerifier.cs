/*
 * Checks a dot-separated token of three parts. The header must declare ES256, the signature over
 * the first two parts must verify against the configured public key, and the payload must carry
 * the required claims. Malformed encoding or JSON, a wrong algorithm, a bad signature or a missing
 * claim yields false rather than an exception. A key that fails to import makes every verification
 * fail.
 */
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evnolix.Licensing.Tokens;

/// <summary>Verifies ES256 tokens using a fixed embedded public key.</summary>
internal sealed class EcdsaLicenseTokenVerifier : ILicenseTokenVerifier, IDisposable
{
    private readonly ECDsa? _publicKey;

    public EcdsaLicenseTokenVerifier(LicensingOptions options)
    {
        try
        {
            var key = ECDsa.Create();
            key.ImportFromPem(options.TokenPublicKeyPem);
            _publicKey = key;
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            // With a null key, TryVerify returns false for every token, so a bad PEM shows up as
            // unverifiable tokens rather than a construction failure.
            _publicKey = null;
        }
    }

    public bool TryVerify(string token, [NotNullWhen(true)] out LicenseClaims? claims)
    {
        claims = null;
        if (_publicKey is null)
        {
            return false;
        }
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            if (!header.RootElement.TryGetProperty("alg", out var algorithm) ||
                algorithm.GetString() is not "ES256")
            {
                return false;
            }
            // The signature is read as fixed-field r-then-s concatenation, checked over the ASCII
            // bytes of the encoded header and payload exactly as received.
            var signature = Base64Url.DecodeFromChars(parts[2]);
            var signedInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!_publicKey.VerifyData(
                    signedInput,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return false;
            }

            // The payload is parsed only after the signature passes, so unsigned content never
            // reaches ReadClaims.
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            claims = ReadClaims(payload.RootElement);
            return claims is not null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }

    public void Dispose() => _publicKey?.Dispose();

    private static LicenseClaims? ReadClaims(JsonElement payload)
    {
        var licenseKey = GetString(payload, "licenseKey");
        var machineId = GetString(payload, "machineId");
        var issuedAt = GetUnixTime(payload, "iat");
        var validUntil = GetUnixTime(payload, "exp");
        // licenseKey, machineId, iat and exp are required, while plan, customerEmail and
        // subscriptionEndsAt may be absent and become null.
        if (licenseKey is null || machineId is null || issuedAt is null || validUntil is null)
        {
            return null;
        }
        return new LicenseClaims(
            licenseKey,
            machineId,
            GetString(payload, "plan"),
            GetString(payload, "customerEmail"),
            issuedAt.Value,
            validUntil.Value,
            GetUnixTime(payload, "subscriptionEndsAt"));
    }

    private static string? GetString(JsonElement payload, string name)
        => payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only integer JSON numbers count as seconds, so 1.5, the string "1700" or a missing property
    /// all give null.
    /// </summary>
    private static DateTimeOffset? GetUnixTime(JsonElement payload, string name)
        => payload.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.Number &&
           value.TryGetInt64(out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;
}
