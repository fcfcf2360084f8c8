/*
 * Decision kinds; None is the zero value and the default.
 */
namespace ZalreLor.Scheduling;

public enum EDecisionKind
{
    None,
    Tape,
    Write,
}
