/*
 * Usage count against an optional maximum, where a null Max means no limit.
 */
namespace Evnolix.Licensing;

public sealed record LimitUsage(int Count, int? Max)
{
    public bool IsReached => Max is { } max && Count >= max;
    /// <summary>
    /// With Max 5 and Count 7, Remaining is 0, not -2; it is null when unlimited.
    /// </summary>
    public int? Remaining => Max is { } max ? Math.Max(0, max - Count) : null;
}
