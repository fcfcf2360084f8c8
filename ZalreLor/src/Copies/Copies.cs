/*
 * Sealed positional records with value equality hold restore-planning data; a RestoreSchedule
 * bundles its RestorePlanStep list with drive, load and time totals, and nothing here computes or
 * checks those values.
 */
using System.Collections.Generic;

namespace ZalreLor.Copies;

/// <summary>
/// DriveId is nullable, so a step may have no drive assigned.
/// </summary>
public sealed record RestorePlanStep(
    int Order,
    string Label,
    bool Offline,
    int Lane,
    int? DriveId,
    int Sequence,
    bool NeedsLoad,
    bool NeedsUnload,
    int Files,
    int Objects,
    long Bytes,
    double StartSeconds,
    double ReadSeconds,
    double EndSeconds);

public sealed record RestoreSchedule(
    IReadOnlyList<RestorePlanStep> Steps,
    int Drives,
    int Loads,
    int Unloads,
    double EstimatedSeconds,
    double OnlineEstimatedSeconds,
    IReadOnlyList<string> TapesToInsert,
    IReadOnlyList<string> Assumptions);

public sealed record CopyAvailability(IReadOnlyList<string> RequiredTapesOffline, bool RestorableNow);
