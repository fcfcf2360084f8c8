/*
 * Holds every pending tape-library task behind one lock, sorted by Classify into per-tape read
 * queues, a write queue, a background queue and an unbounded single-reader channel for local work.
 * Callers put work in through Add and Requeue, and each drive's worker loops on TakeAsync. There
 * SchedulingPolicy.Choose picks a tape queue or the write queue, ReadElevator picks the read
 * within that tape, and background work is tried only when nothing foreground remains. A worker
 * reports each task it took through Finished, which releases the drive's claim, forgets the tape's
 * last position if the cartridge changed, and wakes waiters. Local work is pulled separately
 * through ReadLocalAsync and reported through LocalFinished, while the counters and wait
 * statistics gathered along the way feed GetSnapshot and GetElevatorStats.
 */
using System.Threading.Channels;
using NLog;
using ZalreLor.Library;

namespace ZalreLor.Scheduling;

/// <summary>
/// The set of pending work, partitioned so the scheduler can see it. Tape work is keyed by tape: every
/// read of one cartridge waits in that tape's own queue until a drive is free to decide their order.
/// Writes, local-only tasks and low-priority background work each sit in their own queue.
/// A drive that has finished work is woken so the policy can decide its next assignment.
/// </summary>
public sealed class TapeWorkQueue
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Per-drive bookkeeping, created by SetDrives and keyed by drive id; every field is read and
    /// written only while _lock is held.
    /// </summary>
    private sealed class DriveState
    {
        public required DriveSlot Drive { get; init; }

        /// <summary>The tape whose queue this drive has taken responsibility for. It can hold nothing.</summary>
        public uint? ClaimedTapeId;
        /// <summary>
        /// The task handed out by the last take and not yet reported through Finished or Requeue;
        /// non-null marks the drive busy in its DriveView, and while it is foreground work it also
        /// blocks all background work.
        /// </summary>
        public QueuedTask? Current;
        /// <summary>
        /// Set at hand-out; Finished subtracts it from the time of the report to get the run time
        /// that feeds the run statistics and the byte rates.
        /// </summary>
        public DateTime CurrentSinceUtc;
        /// <summary>
        /// The policy's reason for the last pick, or a fixed label for background picks; it is only
        /// read back by the snapshot.
        /// </summary>
        public string? LastDecision;

        /// <summary>
        /// Processed counts every Finished report whatever its outcome; TapeLoads counts reports
        /// after which a different, non-empty tape sits in the drive.
        /// </summary>
        public long Processed, TapeLoads, Requeues;
        /// <summary>
        /// Bytes and seconds accumulate only for completed reads and writes, so dividing one by the
        /// other gives a throughput figure.
        /// </summary>
        public long ReadBytes, WrittenBytes;
        public double ReadSeconds, WriteSeconds;
    }

    /// <summary>
    /// Free space a tape must keep before ordinary data may be written to it.
    /// </summary>
    private const ulong MinWritableFreeBytes = 1UL << 30; // 1 GiB

    /// <summary>
    /// Running aggregate for one action: Count and TotalSeconds give the mean shown in the
    /// snapshot, and MaxSeconds keeps the largest single sample.
    /// </summary>
    private sealed class WaitStats
    {
        public long Count;
        public double TotalSeconds;
        public double MaxSeconds;
    }

    /// <summary>
    /// How a worker reports a task; each outcome increments exactly one of the completed, failed or
    /// cancelled counters.
    /// </summary>
    public enum EOutcome { Completed, Failed, Cancelled }

    /// <param name="positionResolver">Maps a read to its best-known tape position. The index-backed
    /// resolver is injected by <see cref="DriveScheduler"/>, which owns the file indexes; a queue built
    /// without one queues its reads without a position.</param>
    public TapeWorkQueue(SchedulerOptions? options = null,
        Func<ReadWriteTask, TapePosition?>? positionResolver = null)
    {
        // Missing options fall back to a default instance; the idle delay is copied out, so later
        // changes go through the property without touching the options object.
        _options = options ?? new SchedulerOptions();
        BackgroundIdleAfter = _options.BackgroundIdleAfter;
        _positionResolver = positionResolver;
    }

    /// <summary>
    /// Optional; when it is null, every read is queued with a null Position.
    /// </summary>
    private readonly Func<ReadWriteTask, TapePosition?>? _positionResolver;

    /// <summary>
    /// Returns a position only for reads headed for a per-tape queue; writes, background and local
    /// tasks always get null. Add calls this before taking the lock, so a slow lookup delays only
    /// that caller.
    /// </summary>
    private TapePosition? resolvePosition(ReadWriteTask task, EQueueKind kind)
    {
        if (kind != EQueueKind.Tape || task.Action != EActionType.Read || _positionResolver == null)
        {
            return null;
        }
        try
        {
            return _positionResolver(task);
        }
        catch (Exception ex)
        {
            // A glitch in the lookup must not lose the task: serving it unordered is the safe fallback.
            Log.Debug(ex, "TapeWorkQueue: start position lookup failed for {Path}", task.Path);
            return null;
        }
    }

    /// <summary>
    /// Continuous background work only runs after this long with no foreground task queued or
    /// assigned anywhere (see <see cref="SchedulerOptions.BackgroundIdleAfter"/>).
    /// </summary>
    public TimeSpan BackgroundIdleAfter { get; set; }

    private readonly SchedulerOptions _options;

    /// <summary>
    /// The position the last served read left each tape at. It lives here, under the queue lock, rather
    /// than on any one drive, and is dropped when the tape leaves the drive that held it.
    /// </summary>
    private readonly Dictionary<uint, TapePosition> _lastServedPosition = [];

    /// <summary>Surfaced in the dashboard's Scheduling section: how often the elevator had a positioned choice and took it.</summary>
    public sealed record ElevatorStats(long PositionedReads, long UnpositionedReads, long Reordered);

    /// <summary>
    /// Incremented when a served read carries a position, when it carries none, and when the served
    /// task was not the head of its queue; one reordering counts once, however many reads it
    /// passes.
    /// </summary>
    private long _positionedReads;
    private long _unpositionedReads;
    private long _elevatorReordered;

    /// <summary>
    /// Guards every queue, every DriveState and every counter below; methods whose names end in
    /// Locked expect the caller to hold it already.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// One FIFO list per tape id; taking and withdrawing by completion source drop a list once it
    /// empties, and readers still filter on Count &gt; 0.
    /// </summary>
    private readonly Dictionary<uint, LinkedList<QueuedTask>> _tapeQueues = [];
    /// <summary>
    /// Writes in arrival order; only the head is ever taken, and Requeue puts a refused write back
    /// at the head.
    /// </summary>
    private readonly LinkedList<QueuedTask> _writes = [];

    /// <summary>Continuous background work (sweeps). Only runs while the whole system is otherwise idle.</summary>
    private readonly LinkedList<QueuedTask> _background = [];

    /// <summary>
    /// Starts at MinValue, so before any foreground work the idle delay has already elapsed;
    /// Background tasks never refresh it.
    /// </summary>
    private DateTime _lastForegroundActivityUtc = DateTime.MinValue;

    /// <summary>
    /// Local tasks never go through the policy; SingleReader matches the one ordered consumer that
    /// ReadLocalAsync serves.
    /// </summary>
    private readonly Channel<QueuedTask> _local = Channel.CreateUnbounded<QueuedTask>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Keyed by DriveSlot.Id; lookups also compare the stored slot by reference, so a stale handle
    /// for a replaced drive is treated as gone.
    /// </summary>
    private readonly Dictionary<int, DriveState> _driveStates = [];

    /// <summary>
    /// A one-shot wake-up: waiters grab its Task, and wakeLocked completes it and installs a fresh
    /// one, so each change releases everyone waiting at that moment.
    /// </summary>
    private TaskCompletionSource _signal = newSignal();

    /// <summary>Cumulative tape-queue waits per action, for the dashboard.</summary>
    private readonly Dictionary<EActionType, WaitStats> _waitStats = [];
    /// <summary>
    /// Run time per action, from hand-out to the Finished report, for every outcome.
    /// </summary>
    private readonly Dictionary<EActionType, WaitStats> _runStats = [];

    /// <summary>
    /// Lifetime counters; a task rejected at admission counts as both enqueued and failed, and
    /// drained or withdrawn tasks count as cancelled.
    /// </summary>
    private long _enqueued;
    private long _completed;
    private long _failed;
    private long _cancelled;
    private long _requeued;

    private static TaskCompletionSource newSignal()
    {
        // Continuations run asynchronously, so completing the signal while _lock is held never
        // runs a waiter's code inline under the lock.
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// A task that needs no tape: no-ops, writes under /locks/, and any other task that carries no tape id.
    /// </summary>
    public static bool IsLocal(ReadWriteTask task)
    {
        // A write is local when its path starts with /locks/ (ordinal, case-sensitive); any other
        // action besides NoOp is local only when its tape id is uint.MaxValue, and a write to
        // uint.MaxValue outside /locks/ is not local.
        return task.Action switch
        {
            EActionType.NoOp => true,
            EActionType.Write => task.Path.StartsWith("/locks/", StringComparison.Ordinal),
            _ => task.TapeId == uint.MaxValue,
        };
    }

    /// <summary>
    /// Which queue a task sits in. Writes stay separate even when they are keyed by a tape, so that a
    /// long write stream cannot be starved by a flood of reads of the same cartridge, and so the boundary
    /// that bounds time to first written byte stays visible to the policy.
    /// </summary>
    public static EQueueKind Classify(ReadWriteTask task)
    {
        // Local wins over everything, so a low-priority no-op still goes to the local channel; low
        // priority sends only non-write tape tasks to Background. For example, a low-priority
        // write of /data/x goes to Write, not Background.
        if (IsLocal(task))
        {
            return EQueueKind.Local;
        }
        return task.Action == EActionType.Write
            ? EQueueKind.Write
            : task.LowPriority ? EQueueKind.Background : EQueueKind.Tape;
    }

    /// <summary>
    /// Admission gate for tape work, consulted before a task is queued. A task may target a specific
    /// tape, and if that tape cannot be served (for example it is not inserted in the library), nothing
    /// drains its queue and it grows without limit. Returning a non-null exception rejects the task early
    /// so the caller gets an error instead of a silent loss or an unbounded queue. Null (the default)
    /// admits everything.
    /// </summary>
    public Func<ReadWriteTask, Exception?>? AdmissionCheck { get; set; }

    /// <summary>
    /// Queues a task in the queue its kind belongs to. Tape and background work pass the admission gate first.
    /// </summary>
    public void Add((ReadWriteTask Task, TaskCompletionSource<ReadWriteTaskResult> Tcs) item, CancellationToken cancellationToken = default)
    {
        // A cancelled token throws before anything is counted or queued.
        cancellationToken.ThrowIfCancellationRequested();

        EQueueKind kind = Classify(item.Task);
        if (kind is EQueueKind.Tape or EQueueKind.Background)
        {
            // Local and write tasks are never refused here.
            Exception? rejection = AdmissionCheck?.Invoke(item.Task);
            // A rejected task never enters a queue: it counts as enqueued and failed, and its
            // completion source carries the exception, so the caller's await faults.
            if (rejection != null)
            {
                lock (_lock)
                {
                    _enqueued++;
                    _failed++;
                }
                item.Tcs.TrySetException(rejection);
                return;
            }
        }

        // The position is resolved once, outside the lock, and stays with the task for the rest of
        // its life, including any requeue.
        var queued = new QueuedTask
        {
            Task = item.Task,
            Tcs = item.Tcs,
            Kind = kind,
            Position = resolvePosition(item.Task, kind),
        };

        lock (_lock)
        {
            _enqueued++;
            if (queued.Kind == EQueueKind.Local)
            {
                // The channel is unbounded, so TryWrite succeeds while the writer is open; local
                // work neither wakes drives nor counts as foreground activity.
                _local.Writer.TryWrite(queued);
            }
            else
            {
                // New work goes to the tail, and waking after the add lets any blocked TakeAsync
                // run the policy again with the new task visible.
                queueFor(queued).AddLast(queued);
                noteForegroundLocked(queued);
                wakeLocked();
            }
        }
    }

    /// <summary>
    /// Refreshes the idle clock for any non-background task; null is accepted because Finished
    /// passes the drive's current task, which may be empty.
    /// </summary>
    private void noteForegroundLocked(QueuedTask? queued)
    {
        if (queued != null && queued.Kind != EQueueKind.Background)
        {
            _lastForegroundActivityUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Size of the background backlog, for the dashboard snapshot.</summary>
    public int BackgroundDepth
    {
        get
        {
            lock (_lock)
            {
                return _background.Count;
            }
        }
    }

    /// <summary>
    /// Puts a task back at the head of the queue it came from, after the drive refused it.
    /// </summary>
    /// <remarks>
    /// The claim is dropped with the refusal, so the task's own tape queue becomes claimable again. The
    /// drive that refused it can pick it straight back up and retry, at no cost to any other drive.
    /// </remarks>
    public void Requeue(DriveSlot drive, QueuedTask queued)
    {
        // Counts the refusal on the task, on the queue and on the drive, then clears the drive's
        // current task and claim before reinserting at the head, so the task stays ahead of later
        // arrivals.
        lock (_lock)
        {
            queued.Requeues++;
            _requeued++;

            // An unknown drive id still requeues the task; only the per-drive counters are
            // skipped.
            if (_driveStates.TryGetValue(drive.Id, out DriveState? state))
            {
                state.Requeues++;
                clearCurrentLocked(state);
            }

            queueFor(queued).AddFirst(queued);
            noteForegroundLocked(queued);
            wakeLocked();
        }
    }

    /// <summary>
    /// Withdraws the task a waiter holds from the tape or write queue it still sits in; the caller fails
    /// it as cancelled. A task already assigned to a drive is untouched here; that is observed while it
    /// runs, through the token it was executed with.
    /// </summary>
    public bool TryWithdraw(TaskCompletionSource<ReadWriteTaskResult> tcs)
    {
        // Searches only the tape queues and then the write queue; a task in the background queue
        // or the local channel is not found and false is returned.
        lock (_lock)
        {
            foreach (var (tapeId, list) in _tapeQueues)
            {
                if (removeLocked(list, tcs))
                {
                    if (list.Count == 0) _tapeQueues.Remove(tapeId);
                    return true;
                }
            }

            return removeLocked(_writes, tcs);
        }
    }

    /// <summary>
    /// Matches the completion source by reference, removes the first match, counts it cancelled and
    /// wakes waiters, since the queue heads the policy sees may have changed.
    /// </summary>
    private bool removeLocked(LinkedList<QueuedTask> list, TaskCompletionSource<ReadWriteTaskResult> tcs)
    {
        for (var node = list.First; node != null; node = node.Next)
        {
            if (ReferenceEquals(node.Value.Tcs, tcs))
            {
                list.Remove(node);
                _cancelled++;
                wakeLocked();
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Returns the list a task belongs in and creates a tape's list on first use; any kind other
    /// than Write or Background is filed as tape work under its TapeId.
    /// </summary>
    private LinkedList<QueuedTask> queueFor(QueuedTask queued)
    {
        if (queued.Kind == EQueueKind.Write)
        {
            return _writes;
        }
        if (queued.Kind == EQueueKind.Background)
        {
            return _background;
        }

        uint tapeId = queued.Task.TapeId;
        if (!_tapeQueues.TryGetValue(tapeId, out LinkedList<QueuedTask>? list))
        {
            _tapeQueues[tapeId] = list = [];
        }

        return list;
    }

    private void wakeLocked()
    {
        // Swap before completing: a waiter released by this call that loops back reads the new,
        // uncompleted signal and waits for the next change instead of spinning.
        TaskCompletionSource waiter = _signal;
        _signal = newSignal();
        waiter.TrySetResult();
    }

    /// <summary>Registers the drives so the policy and the snapshot can see them.</summary>
    public void SetDrives(IEnumerable<DriveSlot> drives)
    {
        lock (_lock)
        {
            // Replacing the set discards all per-drive state, counters and claims included; a
            // worker whose slot object is no longer registered gets null from TakeAsync on its
            // next pass.
            _driveStates.Clear();
            foreach (DriveSlot slot in drives)
            {
                _driveStates[slot.Id] = new DriveState { Drive = slot };
            }
            wakeLocked();
        }
    }

    /// <summary>
    /// A drive counts as writable only if its loaded tape is not read-only and has more than
    /// MinWritableFreeBytes free, so a tape with exactly 1 GiB free is not writable.
    /// </summary>
    private static DriveView viewOf(DriveState state)
    {
        TapeInventoryInfo? tape = state.Drive.Tape;
        bool writable = tape != null && !tape.IsReadOnly && tape.FreeSpace > MinWritableFreeBytes;
        return new DriveView(state.Drive.Id, tape?.Id, state.ClaimedTapeId, writable, state.Current != null);
    }

    /// <summary>
    /// Takes the next task for a drive, blocking until one is available or the drive is removed.
    /// </summary>
    public async Task<QueuedTask?> TakeAsync(DriveSlot drive, CancellationToken cancellationToken)
    {
        // Each pass decides under the lock and waits outside it; a cancelled token or a removed
        // drive ends the loop with null.
        while (!cancellationToken.IsCancellationRequested)
        {
            Task waitFor;
            lock (_lock)
            {
                // The reference check catches a drive that SetDrives registered again under the
                // same id, so the old handle's worker exits.
                if (!_driveStates.TryGetValue(drive.Id, out DriveState? state) || !ReferenceEquals(state.Drive, drive))
                {
                    return null; // the drive handle went away; tear down
                }

                DateTime now = DateTime.UtcNow;
                // Foreground work is always tried first; background work is considered only when
                // the policy assigned nothing.
                QueuedTask? queued = tryTakeLocked(state, now) ?? tryTakeBackgroundLocked(state, now);
                if (queued != null)
                {
                    return queued;
                }

                // Captured under the lock, so a wake that happens between releasing the lock and
                // awaiting still completes this very task and is not missed.
                waitFor = _signal.Task;
            }

            // The policy's hold-off and the write queue's wait deadline are times, not events: nothing
            // wakes the queue when one expires. The wait is bounded by a one-second tick so an expiring
            // hold-off is itself an event the policy is consulted on.
            try
            {
                // Whichever finishes first, the loop evaluates again; a cancelled token completes
                // the delay early, and the loop condition then ends with null.
                await Task.WhenAny(waitFor, Task.Delay(TimeSpan.FromSeconds(1), cancellationToken));
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        return null;
    }

    private QueuedTask? tryTakeLocked(DriveState self, DateTime nowUtc)
    {
        // The policy sees this drive apart from all the others. It sees each tape queue only as
        // its id, its depth, the age of its head and whether every task in it yields the drive,
        // never as individual reads.
        List<DriveView> others = _driveStates.Values.Where(s => !ReferenceEquals(s, self)).Select(viewOf).ToList();
        List<TapeQueueView> views = _tapeQueues
            .Where(kv => kv.Value.Count > 0)
            .Select(kv => new TapeQueueView(kv.Key, kv.Value.Count, kv.Value.First!.Value.EnqueuedUtc, kv.Value.All(t => t.Task.YieldsDrive)))
            .ToList();

        // The write queue is summarised as its depth and its head's enqueue time, which is null
        // when the queue is empty.
        SchedulingDecision decision = SchedulingPolicy.Choose(viewOf(self), others, views, _writes.Count,
            _writes.First?.Value.EnqueuedUtc, nowUtc, _options);

        QueuedTask? queued = null;
        switch (decision.Kind)
        {
            case EDecisionKind.Tape:
                // The chosen tape becomes this drive's claim, which other drives see through
                // DriveView in the policy and on the background path, even after the tape's list
                // has been emptied.
                LinkedList<QueuedTask> list = _tapeQueues[decision.TapeId];
                queued = takeFromTapeQueueLocked(list, decision.TapeId, self, nowUtc);
                if (list.Count == 0) _tapeQueues.Remove(decision.TapeId);
                self.ClaimedTapeId = decision.TapeId;
                break;

            case EDecisionKind.Write:
                queued = _writes.First!.Value;
                _writes.RemoveFirst();
                // A write clears any claim, because the write queue is not tied to one tape.
                self.ClaimedTapeId = null;
                break;

            default:
                // Any other decision hands out nothing, so TakeAsync falls through to background
                // work and then waits.
                return null;
        }

        // Both assignment kinds record the start time and the decision, and the wait from enqueue
        // to hand-out goes into the wait statistics.
        self.Current = queued;
        self.CurrentSinceUtc = nowUtc;
        self.LastDecision = decision.Reason;
        recordWaitLocked(queued, nowUtc);
        return queued;
    }

    /// <summary>
    /// Idle-only path for continuous background work, deliberately not modelled as a regular
    /// <see cref="EDecisionKind"/>: a background task may only start when no foreground task is queued
    /// or running anywhere and no foreground work has been seen for <see cref="BackgroundIdleAfter"/>.
    /// </summary>
    private QueuedTask? tryTakeBackgroundLocked(DriveState self, DateTime nowUtc)
    {
        // Three gates must all pass: no foreground work queued, the idle delay elapsed since the
        // last foreground activity, and no drive running foreground work. For example, with a
        // five-minute delay, a write finished three minutes ago blocks background work for two
        // more minutes.
        if (_background.Count == 0 || _writes.Count > 0 || _tapeQueues.Values.Any(q => q.Count > 0))
        {
            return null;
        }
        if (nowUtc - _lastForegroundActivityUtc < BackgroundIdleAfter)
        {
            return null;
        }
        // A drive running a background task does not stop another drive from starting one.
        if (_driveStates.Values.Any(s => s.Current is { Kind: not EQueueKind.Background }))
        {
            return null;
        }

        // Skip tapes another drive already holds or has claimed. Among the rest, prefer the task for the
        // tape loaded in this drive; otherwise take the oldest. If that means swapping this drive's tape
        // while another drive is free and empty, leave the task for that drive instead.
        var busyTapes = new HashSet<uint>();
        // Built from the other drives only, so this drive's own loaded or claimed tape is never
        // excluded.
        foreach (DriveState other in _driveStates.Values.Where(s => !ReferenceEquals(s, self)))
        {
            DriveView view = viewOf(other);
            if (view.LoadedTapeId is { } loadedId)
            {
                busyTapes.Add(loadedId);
            }
            if (view.ClaimedTapeId is { } claimedId)
            {
                busyTapes.Add(claimedId);
            }
        }

        uint? ownTapeId = self.Drive.Tape?.Id;
        LinkedListNode<QueuedTask>? selected = null;
        // One pass in queue order: the first eligible task for this drive's own tape wins at once,
        // otherwise the first eligible task seen is kept. For example, with tasks for tapes [3, 5]
        // and tape 5 loaded, tape 5's task is chosen.
        for (LinkedListNode<QueuedTask>? node = _background.First; node != null; node = node.Next)
        {
            uint tapeId = node.Value.Task.TapeId;
            if (busyTapes.Contains(tapeId))
            {
                continue;
            }
            if (ownTapeId is { } ownId && tapeId == ownId)
            {
                selected = node;
                break;
            }
            selected ??= node;
        }

        if (selected == null)
        {
            return null;
        }

        // If the pick would make this drive change cartridges while another drive is free and
        // empty, this drive takes nothing and the task stays queued; a drive with no tape loaded
        // skips this check.
        if (ownTapeId is { } loadedTapeId && selected.Value.Task.TapeId != loadedTapeId
            && _driveStates.Values.Any(s => !ReferenceEquals(s, self) && viewOf(s).IsFreeAndEmpty))
        {
            return null;
        }

        _background.Remove(selected);
        QueuedTask queued = selected.Value;
        // Background work claims its tape the way tape work does, which keeps other drives'
        // background passes off that tape.
        self.ClaimedTapeId = queued.Task.TapeId;
        self.Current = queued;
        self.CurrentSinceUtc = nowUtc;
        self.LastDecision = "background (idle)";
        recordWaitLocked(queued, nowUtc);
        return queued;
    }

    /// <summary>
    /// Hands a read to the drive in wind order, and keeps the elevator honest about fairness. The
    /// task actually served is not always the head of the queue: the elevator picks the next one, and
    /// the older reads ahead of it are recorded as bypassed so the elevator can bound how often that
    /// happens to them.
    /// </summary>
    private QueuedTask takeFromTapeQueueLocked(LinkedList<QueuedTask> list, uint tapeId, DriveState self, DateTime nowUtc)
    {
        // Only when this drive already holds the cartridge, and only for that same cartridge. A position
        // is a property of the loaded tape, not of the drive.
        TapePosition? currentPosition = null;
        // A drive that still has to load the tape gets no position, even if another drive left one
        // for that tape earlier.
        if (self.Drive.Tape?.Id == tapeId && _lastServedPosition.TryGetValue(tapeId, out TapePosition last))
        {
            currentPosition = last;
        }

        // ElevatorMaxWait and ElevatorMaxBypasses from the options are the fairness bounds handed
        // to the elevator.
        LinkedListNode<QueuedTask>? pick = ReadElevator.Select(list, currentPosition, nowUtc,
            _options.ElevatorMaxWait, _options.ElevatorMaxBypasses);

        // Every node ahead of the pick gains a bypass. For example, with queue [A, B, C] and C
        // picked, A and B gain one each and the reordered counter gains one.
        if (!ReferenceEquals(pick, list.First))
        {
            _elevatorReordered++;
            for (LinkedListNode<QueuedTask>? node = list.First; node != null && !ReferenceEquals(node, pick); node = node.Next)
            {
                node.Value.Bypassed++;
            }
        }

        list.Remove(pick!);
        QueuedTask queued = pick!.Value;

        // Only reads feed the positioned and unpositioned counters, and only a positioned read
        // moves the tape's remembered position; an unpositioned read leaves the previous one in
        // place.
        if (queued.Task.Action == EActionType.Read)
        {
            if (queued.Position is { } position)
            {
                _positionedReads++;
                _lastServedPosition[tapeId] = position;
            }
            else
            {
                _unpositionedReads++;
            }
        }

        return queued;
    }

    public ElevatorStats GetElevatorStats()
    {
        lock (_lock)
        {
            return new ElevatorStats(_positionedReads, _unpositionedReads, _elevatorReordered);
        }
    }

    /// <summary>
    /// Records queue wait per action; a task that is requeued and taken again is recorded once for
    /// each take.
    /// </summary>
    private void recordWaitLocked(QueuedTask queued, DateTime nowUtc)
    {
        addStat(_waitStats, queued.Task.Action, (nowUtc - queued.EnqueuedUtc).TotalSeconds);
    }

    /// <summary>
    /// Creates the action's entry on its first sample. For example, samples of 2 s and 6 s give
    /// Count 2, TotalSeconds 8 and MaxSeconds 6, shown as an average of 4.
    /// </summary>
    private static void addStat(Dictionary<EActionType, WaitStats> table, EActionType action, double seconds)
    {
        if (!table.TryGetValue(action, out WaitStats? stats))
        {
            table[action] = stats = new WaitStats();
        }
        stats.Count++;
        stats.TotalSeconds += seconds;
        stats.MaxSeconds = Math.Max(stats.MaxSeconds, seconds);
    }

    /// <summary>
    /// Prefers the declared length, clamped to long.MaxValue; without one, a seekable stream's
    /// length is used, and a non-seekable or disposed stream counts as zero bytes.
    /// </summary>
    private static long transferredBytes(ReadWriteTask task)
    {
        if (task.ExpectedLength > 0)
        {
            return (long)Math.Min(task.ExpectedLength, (ulong)long.MaxValue);
        }
        try
        {
            return task.DataStream.CanSeek ? task.DataStream.Length : 0;
        }
        catch (ObjectDisposedException)
        {
            return 0;
        }
    }

    /// <summary>Releases what this drive held; the claim goes with it so the work becomes claimable again.</summary>
    private static void clearCurrentLocked(DriveState state)
    {
        state.Current = null;
        state.ClaimedTapeId = null;
    }

    /// <summary>
    /// Call once for each task TakeAsync returned, passing the tape the drive held before it; the
    /// outcome counters change for any drive, but drive statistics, claims and positions change
    /// only for the registered slot.
    /// </summary>
    public void Finished(DriveSlot drive, EOutcome outcome, uint? tapeBefore)
    {
        lock (_lock)
        {
            switch (outcome)
            {
                case EOutcome.Completed: _completed++; break;
                case EOutcome.Failed: _failed++; break;
                case EOutcome.Cancelled: _cancelled++; break;
            }

            if (_driveStates.TryGetValue(drive.Id, out DriveState? state) && ReferenceEquals(state.Drive, drive))
            {
                if (state.Current is QueuedTask finished)
                {
                    // Run time covers the span from hand-out to this call.
                    double seconds = (DateTime.UtcNow - state.CurrentSinceUtc).TotalSeconds;
                    addStat(_runStats, finished.Task.Action, seconds);

                    if (outcome == EOutcome.Completed)
                    {
                        // Bytes and time go to throughput only on success; a failed or cancelled
                        // task still adds to the run-time statistics.
                        long bytes = transferredBytes(finished.Task);
                        if (finished.Task.Action == EActionType.Write)
                        {
                            state.WrittenBytes += bytes;
                            state.WriteSeconds += seconds;
                        }
                        else if (finished.Task.Action == EActionType.Read)
                        {
                            state.ReadBytes += bytes;
                            state.ReadSeconds += seconds;
                        }
                    }
                }
                // Finishing foreground work restarts the idle clock, so background work waits the
                // full delay after the last task ends, not after it started.
                noteForegroundLocked(state.Current);

                state.Processed++;

                // For example, tape 7 before and tape 9 after counts a load and forgets tape 7's
                // position; tape 7 before and no tape after forgets the position without counting
                // a load; no tape before and tape 9 after only counts a load.
                uint? tapeAfter = drive.Tape?.Id;
                if (tapeAfter.HasValue && tapeAfter != tapeBefore)
                {
                    state.TapeLoads++;
                }

                if (tapeBefore is { } previous && tapeAfter != tapeBefore)
                {
                    _lastServedPosition.Remove(previous);
                }

                clearCurrentLocked(state);
            }

            // Always wakes, so drives that held back run the policy again with this drive's claim
            // released.
            wakeLocked();
        }
    }

    /// <summary>The single ordered local worker, so no-op lock traffic cannot overlap hardware operations.</summary>
    public ValueTask<QueuedTask> ReadLocalAsync(CancellationToken cancellationToken)
    {
        // Returns the next local task in arrival order, waiting while the channel is empty;
        // cancellation faults the returned ValueTask.
        return _local.Reader.ReadAsync(cancellationToken);
    }
    /// <summary>
    /// Local tasks have no drive state, so only the outcome counters change.
    /// </summary>
    public void LocalFinished(EOutcome outcome)
    {
        lock (_lock)
        {
            switch (outcome)
            {
                case EOutcome.Completed: _completed++; break;
                case EOutcome.Failed: _failed++; break;
                case EOutcome.Cancelled: _cancelled++; break;
            }
        }
    }
    /// <summary>
    /// Searches the tape queues, then writes, then background, matching the task by reference;
    /// local tasks in the channel are not searched.
    /// </summary>
    public bool TryWithdraw(ReadWriteTask task)
    {
        lock (_lock)
        {
            foreach (LinkedList<QueuedTask> list in _tapeQueues.Values.Append(_writes).Append(_background))
            {
                for (LinkedListNode<QueuedTask>? node = list.First; node != null; node = node.Next)
                {
                    if (ReferenceEquals(node.Value.Task, task))
                    {
                        list.Remove(node);
                        _cancelled++;
                        return true;
                    }
                }
            }

            return false;
        }
    }

    /// <summary>Empties every queue and returns the drained tasks, so they can all be cancelled.</summary>
    public List<QueuedTask> DrainAll()
    {
        lock (_lock)
        {
            // The returned list holds tape-queue tasks, then writes, then background, then local
            // tasks; tasks already running on drives are not included, and drive claims stay as
            // they are.
            var drained = _tapeQueues.Values.SelectMany(q => q)
                .Concat(_writes)
                .Concat(_background)
                .ToList();
            _tapeQueues.Clear();
            _writes.Clear();
            _background.Clear();

            while (_local.Reader.TryRead(out QueuedTask? task))
            {
                drained.Add(task);
            }

            // Every drained task is counted cancelled here; completing its completion source is
            // left to the caller.
            _cancelled += drained.Count;
            return drained;
        }
    }

    /// <summary>A point-in-time view for the dashboard.</summary>
    public Snapshot GetSnapshot()
    {
        lock (_lock)
        {
            DateTime now = DateTime.UtcNow;

            // Drives appear sorted by id; CurrentTapeId is filled only for tape and background
            // kinds.
            List<DriveSnapshot> drives = _driveStates.Values.OrderBy(s => s.Drive.Id).Select(s =>
            {
                DriveView view = viewOf(s);
                return new DriveSnapshot(
                    DriveId: s.Drive.Id,
                    LoadedTapeId: view.LoadedTapeId,
                    ClaimedTapeId: view.ClaimedTapeId,
                    LoadedTapeWritable: view.LoadedTapeWritable,
                    CurrentAction: s.Current?.Task.Action.ToString(),
                    CurrentTapeId: s.Current is { Kind: EQueueKind.Tape or EQueueKind.Background } c ? c.Task.TapeId : null,
                    CurrentRunningSeconds: s.Current != null ? (now - s.CurrentSinceUtc).TotalSeconds : null,
                    LastDecision: s.LastDecision,
                    Processed: s.Processed,
                    TapeLoads: s.TapeLoads,
                    Requeues: s.Requeues,
                    ReadBytes: s.ReadBytes,
                    ReadSeconds: s.ReadSeconds,
                    WrittenBytes: s.WrittenBytes,
                    WriteSeconds: s.WriteSeconds);
            }).ToList();

            // Only non-empty tape queues appear, with the longest-waiting head first.
            var queues = _tapeQueues.Where(kv => kv.Value.Count > 0)
                .Select(kv => new QueueSnapshot(kv.Key, kv.Value.Count, (now - kv.Value.First!.Value.EnqueuedUtc).TotalSeconds))
                .OrderByDescending(q => q.OldestWaitSeconds)
                .ToList();

            // The average is total over count, guarded against a zero count, and actions appear in
            // enum order.
            List<WaitSnapshot> project(Dictionary<EActionType, WaitStats> table)
            {
                return table
                    .OrderBy(kv => kv.Key)
                    .Select(kv => new WaitSnapshot(kv.Key.ToString(), kv.Value.Count,
                        kv.Value.Count == 0 ? 0 : kv.Value.TotalSeconds / kv.Value.Count, kv.Value.MaxSeconds))
                    .ToList();
            }

            // LocalQueueDepth is -1 when the channel reader cannot report a count.
            return new Snapshot(drives, queues, _writes.Count,
                _writes.Count == 0 ? 0 : (now - _writes.First!.Value.EnqueuedUtc).TotalSeconds,
                _local.Reader.CanCount ? _local.Reader.Count : -1,
                _enqueued, _completed, _failed, _cancelled, _requeued, project(_waitStats), project(_runStats));
        }
    }

    /// <summary>
    /// A per-drive row of the snapshot; its byte and second totals cover completed reads and writes
    /// only.
    /// </summary>
    public sealed record DriveSnapshot(
        int DriveId,
        uint? LoadedTapeId,
        uint? ClaimedTapeId,
        bool LoadedTapeWritable,
        string? CurrentAction,
        uint? CurrentTapeId,
        double? CurrentRunningSeconds,
        string? LastDecision,
        long Processed,
        long TapeLoads,
        long Requeues,
        long ReadBytes,
        double ReadSeconds,
        long WrittenBytes,
        double WriteSeconds);

    public sealed record QueueSnapshot(uint TapeId, int Depth, double OldestWaitSeconds);

    public sealed record WaitSnapshot(string Action, long Count, double AverageSeconds, double MaxSeconds);

    public sealed record Snapshot(
        IReadOnlyList<DriveSnapshot> Drives,
        IReadOnlyList<QueueSnapshot> TapeQueues,
        int WriteQueueDepth,
        double WriteQueueOldestWaitSeconds,
        int LocalQueueDepth,
        long Enqueued,
        long Completed,
        long Failed,
        long Cancelled,
        long Requeued,
        IReadOnlyList<WaitSnapshot> WaitTimes,
        IReadOnlyList<WaitSnapshot> RunTimes);
}
