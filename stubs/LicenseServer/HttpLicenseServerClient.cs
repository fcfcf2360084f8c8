// STAND-IN for the license server client. The license server cannot be reached from this build, so
// this class makes no network call, issues no token and refuses every request with a plain reason.
// It is compiled into Evnolix.Licensing (018) under the name that library registers.
namespace Evnolix.Licensing.Server;

internal sealed class HttpLicenseServerClient : ILicenseServerClient
{
    private const string Reason = "License activation is not available in this build: there is no license server.";

    public Task<LicenseServerResult> ActivateAsync(LicenseServerRequest request, CancellationToken cancellationToken) =>
        Refuse(cancellationToken);

    public Task<LicenseServerResult> ValidateAsync(LicenseServerRequest request, CancellationToken cancellationToken) =>
        Refuse(cancellationToken);

    public Task<LicenseServerResult> DeactivateAsync(LicenseServerRequest request, CancellationToken cancellationToken) =>
        Refuse(cancellationToken);

    private static Task<LicenseServerResult> Refuse(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new LicenseServerResult(LicenseServerOutcome.Rejected, Token: null, ErrorCode: null, ErrorMessage: Reason));
    }
}
