/*
 * Holds a request together with the timing and ordering data the scheduler keeps for it.
 * EnqueuedUtc defaults to the construction time. Requeues and Bypassed are the only fields that
 * can change after creation.
 */
using System.Threading.Tasks;
using ZalreLor.Library;

namespace ZalreLor.Scheduling;

/// <summary>
/// One unit of work queued to the unified scheduler: pairs the task with the
/// completion source the dispatcher completes once the task has been popped
/// from the device queues.
/// </summary>
public sealed class QueuedTask
{
    public required ReadWriteTask Task { get; init; }
    /// <summary>
    /// Awaiting Tcs.Task yields the result once the source is completed.
    /// </summary>
    public required TaskCompletionSource<ReadWriteTaskResult> Tcs { get; init; }
    public required EQueueKind Kind { get; init; }
    public DateTime EnqueuedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Re-enqueue attempts after deferrals.</summary>
    public int Requeues { get; set; }

    /// <summary>Tape position of the task, when known.</summary>
    public TapePosition? Position { get; init; }

    /// <summary>How many times this unit was overtaken by others.</summary>
    public int Bypassed { get; set; }
}
