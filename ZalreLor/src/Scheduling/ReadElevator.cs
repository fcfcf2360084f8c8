/*
 * Picks the next task from one tape's queue, trading strict arrival order for shorter seeks.
 * Select first applies starvation guards to the oldest task. It then scans the unbroken run of
 * reorderable tasks at the front, tracking both the nearest position at or after the head and the
 * lowest position overall. The caller keeps ownership of the queue and receives the chosen node
 * itself.
 */
using ZalreLor.Library;

namespace ZalreLor.Scheduling;

/// <summary>
/// Elevator ordering of the tasks queued for one tape: among the leading run of reorderable
/// tasks, the one nearest at or after the head position is served first, wrapping to the
/// lowest position when none lies ahead of the head.
/// </summary>
public static partial class ReadElevator
{
    /// <summary>
    /// The node to serve from the tape's queue, which must not be empty. The oldest queued task
    /// is served as is when it is not reorderable, has waited at least
    /// <paramref name="maxWait"/>, or has already been bypassed <paramref name="maxBypasses"/>
    /// times.
    /// </summary>
    public static LinkedListNode<QueuedTask> Select(
        LinkedList<QueuedTask> queue,
        TapePosition? headPosition,
        DateTime nowUtc,
        TimeSpan maxWait,
        int maxBypasses = int.MaxValue)
    {
        var oldest = queue.First ?? throw new ArgumentException("queue is empty", nameof(queue));

        // Any one of these guards serves the oldest task regardless of position, so a task that
        // has waited maxWait or been bypassed maxBypasses times cannot starve.
        if (!IsReorderable(oldest.Value) || nowUtc - oldest.Value.EnqueuedUtc >= maxWait ||
            oldest.Value.Bypassed >= maxBypasses)
        {
            return oldest;
        }

        LinkedListNode<QueuedTask>? nearestAhead = null;
        LinkedListNode<QueuedTask>? lowest = null;
        // The scan stops at the first task that is not reorderable, so tasks queued behind it are
        // never picked ahead of it. Position is read with the null-forgiving operator, so every
        // reorderable task must carry one.
        for (var node = oldest; node is not null && IsReorderable(node.Value); node = node.Next)
        {
            var position = node.Value.Position!.Value;
            if (lowest is null || position < lowest.Value.Position!.Value)
                lowest = node;

            // For example, with the head at 50 and positions 70, 20, 55, the pick is 55; with the
            // head at 80 nothing lies ahead, so 20 is picked. With no head position the lowest
            // always wins. The strict comparison keeps the older task on ties.
            if (headPosition is { } head && position >= head &&
                (nearestAhead is null || position < nearestAhead.Value.Position!.Value))
            {
                nearestAhead = node;
            }
        }

        // lowest cannot be null here, because the oldest node passed the reorderable check and
        // entered the loop.
        return nearestAhead ?? lowest!;
    }
}

/// <summary>
/// The scheduler's picture of one drive: the cartridge in its door (<see langword="null"/> when
/// empty) and the tape it is claimed for.
/// </summary>
public readonly record struct DriveView(
    int DriveId,
    uint? LoadedTapeId,
    uint? ClaimedTapeId,
    bool LoadedTapeWritable,
    bool Busy = false)
{
    /// <summary>
    /// The tape whose queue this drive serves: the claimed tape, else the tape loaded in the door.
    /// </summary>
    public uint? OwnedTapeId => ClaimedTapeId ?? LoadedTapeId;

    /// <summary>No cartridge, no claim and not busy: the drive may accept a demand mount.</summary>
    public bool IsFreeAndEmpty => LoadedTapeId is null && ClaimedTapeId is null && !Busy;
}

/// <summary>
/// The scheduler's picture of one tape: the number of queued tasks for it, possibly none, and
/// when the oldest of them was enqueued.
/// </summary>
public readonly record struct TapeQueueView(uint TapeId, int Count, DateTime OldestEnqueuedUtc, bool Yielding = false);
