/*
 * Maps the current license status to an app-defined entitlements value: each GetAsync asks the
 * status provider for a fresh status and passes it to the policy function given at construction,
 * with no caching.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evnolix.Licensing;

internal sealed class LicenseEntitlements<TEntitlements> : ILicenseEntitlements<TEntitlements>
{
    private readonly ILicenseStatusProvider _statusProvider;
    private readonly Func<LicenseStatus, TEntitlements> _policy;

    public LicenseEntitlements(ILicenseStatusProvider statusProvider, Func<LicenseStatus, TEntitlements> policy)
    {
        _statusProvider = statusProvider;
        _policy = policy;
    }

    public async Task<TEntitlements> GetAsync(CancellationToken cancellationToken)
    {
        var status = await _statusProvider.GetStatusAsync(cancellationToken);
        return _policy(status);
    }
}
