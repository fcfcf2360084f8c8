/*
 * Plans a restore by merging per-tape demand, assigning each tape to a drive lane and estimating
 * load, read and unload times. Each lane first takes the tape already in its drive. Remaining
 * library tapes are then spread greedily, longest first, to whichever lane would finish earliest,
 * and offline tapes follow the same way. The local Place function advances the shared lane clock
 * and the load and unload counters. The steps are then renumbered into a readable order and
 * summarised with total time, library-only end time and the labels to insert.
 */
namespace ZalreLor.Copies;

/// <summary>
/// Rozkłada odwzorowanie nośników na pasy napędów i równoważy czas wczytywania i odczytu
/// taśm kopii. Zwraca obliczony czas — czas zdejmowania niemontowalnej taśmy i wkładania
/// brakującej zależy od operatora i nie wchodzi w wynik.
/// </summary>
public static class RestorePlanner
{
    /// <summary>
    /// Dostępność kopii: lista etykiet taśm, których operator musi włożyć, i flaga
    /// odtwarzalności (zestaw kompletny i każdą z potrzebnych taśm da się włożyć).
    /// </summary>
    public static CopyAvailability Availability(
        CopyEntry copy, IReadOnlySet<string> offlineLabels)
    {
        // Missing labels keep the order and any repeats of RequiredTapes; a copy counts as
        // restorable only when it is Complete and none of its required tapes is offline.
        var missing = copy.RequiredTapes.Where(offlineLabels.Contains).ToList();
        return new CopyAvailability(missing, copy.Complete && missing.Count == 0);
    }
    public static RestoreSchedule Plan(IReadOnlyList<RestoreTapeDemand> demands, IReadOnlyList<RestoreDrive> drives,
        RestorePlanOptions options)
    {
        ArgumentNullException.ThrowIfNull(demands);
        ArgumentNullException.ThrowIfNull(drives);
        ArgumentNullException.ThrowIfNull(options);
        var assumptions = new List<string>
        {
            $"read rate {options.ReadMBps} MB/s per drive",
            $"tape load + LTFS mount {options.LoadSeconds} s, unload {options.UnloadSeconds} s",
            $"{options.PerObjectSeconds} s locate/open per tape file (part, descriptor or single-part file)",
            "each tape is loaded once and read completely before it is unloaded",
            "the time an operator needs to insert an offline tape is not included"
        };
        // With no known drives a single placeholder drive with no ID and nothing loaded is used,
        // so every tape is still scheduled on one lane.
        IReadOnlyList<RestoreDrive> laneDrives = drives.Count > 0
            ? drives
            : [new RestoreDrive(null, null)];
        if (drives.Count == 0)
        {
            assumptions.Add("no drives are known (library not loaded?) — planned for one drive");
        }
        // Lane indices are 1-based in drive-list order; they break ties in lane choice and appear
        // in each step.
        var lanes = laneDrives
            .Select((d, i) => new Lane { Index = i + 1, DriveId = d.DriveId, Loaded = d.LoadedLabel })
            .ToList();
        // Demands with neither objects nor bytes are dropped, and demands for the same label
        // (ordinal) are merged: offline if any part is offline, with files, objects and bytes
        // summed. For example, 3 and 2 objects for one label, one offline, become one offline
        // demand of 5 objects.
        var tapes = demands
            .Where(d => d.Objects > 0 || d.Bytes > 0)
            .GroupBy(d => d.Label, StringComparer.Ordinal)
            .Select(g => new RestoreTapeDemand(g.Key,
                g.Any(d => d.Offline), g.Sum(d => d.Files), g.Sum(d => d.Objects), g.Sum(d => d.Bytes)))
            .ToList();
        // Read time is the per-object locate cost plus bytes at ReadMBps counted in MiB; a
        // non-positive rate counts reading as zero. For example, 10 objects at 2 s plus 2 GiB at
        // 256 MB/s give 20 + 8 = 28 s.
        double TapeTime(RestoreTapeDemand d) =>
            d.Objects * options.PerObjectSeconds
            + (options.ReadMBps > 0 ? d.Bytes / (options.ReadMBps * 1_048_576.0) : 0);
        var placed = new List<RestorePlanStep>();
        int loads = 0, unloads = 0;
        // An unload is charged only when a load is needed and the lane already holds a tape. Order
        // is left at 0 and set after sorting. Times in the step are rounded to 0.1 s, while the
        // lane clock keeps the unrounded value.
        void Place(Lane lane, RestoreTapeDemand d, bool needsLoad)
        {
            bool unload = needsLoad && lane.Loaded is not null;
            double start = lane.Time + (unload ? options.UnloadSeconds : 0)
                                     + (needsLoad ? options.LoadSeconds : 0);
            double duration = TapeTime(d);
            lane.Tapes++;
            placed.Add(new RestorePlanStep(
                0, d.Label, d.Offline, lane.Index, lane.DriveId, lane.Tapes,
                NeedsLoad: needsLoad, NeedsUnload: unload,
                d.Files, d.Objects, d.Bytes,
                StartSeconds: Math.Round(start, 1), ReadSeconds: Math.Round(duration, 1),
                EndSeconds: Math.Round(start + duration, 1)));
            lane.Time = start + duration;
            lane.Loaded = d.Label;
            if (needsLoad) loads++;
            if (unload) unloads++;
        }
        // Każdy pas zaczyna od taśmy już włożonej w jego napęd (bez załadunku).
        foreach (var lane in lanes)
        {
            // Offline tapes never match a drive's loaded tape, and removing the match keeps a
            // second lane with the same label from taking it again.
            var start = tapes.FirstOrDefault(d => !d.Offline && d.Label == lane.Loaded);
            if (start is not null)
            {
                Place(lane, start, false);
                tapes.Remove(start);
            }
        }
        // The pending unload is added so that an empty lane is preferred over a loaded one with
        // the same clock.
        double LaneEnd(Lane l) => l.Time + (l.Loaded is null ? 0 : options.UnloadSeconds);
        // All library tapes are placed before any offline tape, so tapes an operator must insert
        // always come after library tapes on their lane.
        foreach (bool offline in new[] { false, true })
        {
            // Longest tapes go first, with the ordinal label as tiebreaker so equal times give the
            // same plan every run.
            foreach (var d in tapes.Where(d => d.Offline == offline)
                                   .OrderByDescending(TapeTime).ThenBy(d => d.Label, StringComparer.Ordinal))
            {
                // Example: lane 1 at 100 s with a tape loaded and a 30 s unload ends at 130, while
                // empty lane 2 at 120 ends at 120, so lane 2 is chosen; equal ends go to the lower
                // index.
                var lane = lanes.OrderBy(LaneEnd).ThenBy(l => l.Index).First();
                Place(lane, d, true);
            }
        }
        // Czytelna kolejność: najpierw taśmy biblioteki, potem taśmy do włożenia przez
        // operatora, każda grupa w kolejności czasu startu, potem według pasa.
        var ordered = placed
            .OrderBy(s => s.Offline)
            .ThenBy(s => s.StartSeconds)
            .ThenBy(s => s.Lane)
            .Select((s, i) => s with { Order = i + 1 })
            .ToList();
        // Total time is the latest rounded end of any step. The argument after it is the latest
        // end among library tapes only, 0 when there are none.
        double totalTime = ordered.Count == 0 ? 0 : ordered.Max(s => s.EndSeconds);
        return new RestoreSchedule(
            ordered,
            lanes.Count,
            loads,
            unloads,
            totalTime,
            ordered.Where(s => !s.Offline).Select(s => s.EndSeconds).DefaultIfEmpty(0).Max(),
            [.. ordered.Where(s => s.Offline).Select(s => s.Label)],
            assumptions);
    }
    /// <summary>
    /// Mutable per-drive state during planning: Time is seconds since plan start, Loaded is the
    /// tape left in the drive, and Tapes counts steps placed, giving each step its position on the
    /// lane.
    /// </summary>
    private sealed class Lane
    {
        public required int Index { get; init; }
        public required int? DriveId { get; init; }
        public string? Loaded { get; set; }
        public double Time { get; set; }
        public int Tapes { get; set; }
    }
}
