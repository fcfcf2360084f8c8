/*
 * Carries one drive's scheduling answer: a kind, a tape id when relevant, and a readable reason.
 */
namespace ZalreLor.Scheduling;

/// <summary>
/// The scheduler's answer for one drive: what to do now. Pure data — the
/// decision itself is made by <see cref="SchedulingPolicy"/> as a pure function.
/// </summary>
public readonly record struct SchedulingDecision(
    EDecisionKind Kind,
    uint TapeId = 0,
    string Reason = "")
{
    /// <summary>
    /// The idle answer, with TapeId 0 and an empty reason.
    /// </summary>
    public static SchedulingDecision Nothing => new(EDecisionKind.None);
}
