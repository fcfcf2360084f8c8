/*
 * Startup phases in order, ending in Done or Failed; Idle is the default.
 */
namespace ZalreLor.Diagnostics;

public enum EStartupPhase
{
    Idle,
    ResettingLibrary,
    ReadingCache,
    ScanningTapes,
    Finishing,
    Done,
    Failed,
}
