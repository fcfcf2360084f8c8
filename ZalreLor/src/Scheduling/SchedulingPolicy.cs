/*
 * Picks one drive's next action from snapshots of all drives and tape queues. The clock and
 * options are passed in, so equal inputs always give the same decision. Stages run in a fixed
 * order, and the first that matches returns.
 */
namespace ZalreLor.Scheduling;

/// <summary>
/// The unified scheduler's decision function: starvation first, then
/// own-tape affinity, then writes to a writable load, then the oldest
/// unclaimed tape.
/// </summary>
public static class SchedulingPolicy
{
    /// <summary>
    /// Decide what <paramref name="self"/> should do now. Pure: depends only
    /// on the inputs (the starvation threshold and the clock are passed in,
    /// so the property test can explore any instant).
    /// </summary>
    public static SchedulingDecision Choose(
        DriveView self,
        IReadOnlyCollection<DriveView> otherDrives,
        IReadOnlyCollection<TapeQueueView> tapeQueues,
        int pendingWrites,
        DateTime? oldestWriteEnqueuedUtc,
        DateTime nowUtc,
        SchedulerOptions options)
    {
        // Tapes loaded in or claimed by another drive cannot be taken here.
        var ownedElsewhere = new HashSet<uint>();

        // Both loaded and claimed ids count, so a tape another drive holds in either way is never
        // chosen here.
        foreach (var drive in otherDrives)
        {
            if (drive.LoadedTapeId is { } loaded)
            {
                ownedElsewhere.Add(loaded);
            }

            if (drive.ClaimedTapeId is { } claimed)
            {
                ownedElsewhere.Add(claimed);
            }
        }

        var own = self.OwnedTapeId;

        // The own tape's queue stays in this list; only empty queues and tapes held elsewhere drop
        // out.
        var nonEmpty = tapeQueues
            .Where(q => q.Count > 0 && !ownedElsewhere.Contains(q.TapeId))
            .ToList();

        // Stage 0 — Starvation force: aged interactive queues outweigh
        // own-tape AND writes; among several, the most starved wins.
        var starving = nonEmpty
            .Where(q => q.TapeId != own && nowUtc - q.OldestEnqueuedUtc >= options.StarvationAfter)
            .OrderBy(q => q.OldestEnqueuedUtc)
            .FirstOrDefault();

        // Writes starve by the same threshold as reads, counted from the oldest pending write.
        var writesStarving = pendingWrites > 0
            && oldestWriteEnqueuedUtc is { } oldestWrite
            && nowUtc - oldestWrite >= options.StarvationAfter;

        // A default FirstOrDefault has Count 0, meaning no starving queue. Ties go to the read
        // queue. For example, with a queue oldest at 10:00, a write oldest at 10:02, now at 10:10
        // and a five-minute threshold, both starve and the tape wins.
        if (starving.Count > 0
            && (!writesStarving || starving.OldestEnqueuedUtc <= oldestWriteEnqueuedUtc))
        {
            return new SchedulingDecision(EDecisionKind.Tape, starving.TapeId, "starving");
        }

        if (writesStarving)
        {
            return new SchedulingDecision(EDecisionKind.Write, 0, "writes starving");
        }

        // Stage 1 — own-tape affinity: the drive stays on its own tape unless
        // the own queue yields and there is other work waiting.
        var ownQueue = own is { } ownTape
            ? nonEmpty.FirstOrDefault(q => q.TapeId == ownTape)
            : default;

        if (ownQueue.Count > 0)
        {
            // Yielding queues on other tapes, and an empty write backlog, create no pressure to
            // leave.
            var detourPressure = pendingWrites > 0
                || nonEmpty.Any(q => q.TapeId != ownQueue.TapeId && !q.Yielding);

            // So a yielding own queue is still served while nothing else would use the drive.
            if (!ownQueue.Yielding || !detourPressure)
            {
                return new SchedulingDecision(EDecisionKind.Tape, ownQueue.TapeId, "own tape");
            }
        }

        // Stage 2 — a writable load is used as writable.
        if (pendingWrites > 0 && self.LoadedTapeWritable)
        {
            return new SchedulingDecision(EDecisionKind.Write, 0, "write to loaded tape");
        }

        // Stage 3 — a loaded drive leaves switching to a free, empty drive.
        var anyWritable = self.LoadedTapeId is not null
            && otherDrives.Any(d => d.IsFreeAndEmpty);

        // The own tape is excluded here, since by now its queue is either empty or has yielded
        // under pressure.
        var oldest = nonEmpty
            .Where(q => q.TapeId != own)
            .OrderBy(q => q.OldestEnqueuedUtc)
            .FirstOrDefault();

        // With self loaded and another drive free and empty, neither this switch nor the write
        // fallback fires.
        if (oldest.Count > 0 && !anyWritable)
        {
            return new SchedulingDecision(EDecisionKind.Tape, oldest.TapeId, "switch to oldest");
        }

        // Stage 4 — write fallback: writes that need a tape loaded first.
        if (pendingWrites > 0 && !anyWritable)
        {
            return new SchedulingDecision(EDecisionKind.Write, 0, "write (needs load)");
        }

        // Also reached when no queue or write remains.
        return SchedulingDecision.Nothing;
    }
}
