/*
 * Queue kinds; Local is the zero value and the default.
 */
namespace ZalreLor.Scheduling;

public enum EQueueKind
{
    Local,
    Tape,
    Write,
    Background,
}
