/*
 * Signals a reached license limit; it derives from InvalidOperationException, so handlers for that
 * type also catch it.
 */
namespace Evnolix.Licensing;

public sealed class LicenseLimitReachedException : InvalidOperationException
{
    public LicenseLimitReachedException(string message) : base(message)
    {
    }
}
