using System.Diagnostics.CodeAnalysis;

namespace Evnolix.Licensing.Tokens;

/// <summary>Checks a server-signed license token offline and returns its claims.</summary>
public interface ILicenseTokenVerifier
{
    bool TryVerify(string token, [NotNullWhen(true)] out LicenseClaims? claims);
}
