/*
 * Immutable per-drive scan state, one entry per active drive in snapshots.
 */
namespace ZalreLor.Diagnostics;

public sealed record DriveScanProgress(
    int DriveId,
    string Label,
    string Step,
    int IdxRead,
    int IdxTotal,
    double StepSeconds);
