/*
 * NLog target keeping the most recent formatted log lines in memory for the /logs route. Lines
 * from every registered instance go to one shared buffer.
 */
using NLog;
using NLog.Targets;

namespace ZalreLor.Logging;

[Target("RingBuffer")]
public sealed class RingBufferTarget : TargetWithLayout
{
    private static readonly object Lock = new();
    private static readonly Queue<string> Lines = new();
    private static int _capacity = 1000;

    public RingBufferTarget()
    {
        Name = "ringbuffer";
    }

    /// <summary>Number of lines kept; older lines are dropped first.</summary>
    public int Capacity
    {
        get => _capacity;
        set => _capacity = Math.Max(1, value);
    }

    protected override void Write(LogEventInfo logEvent)
    {
        var line = RenderLogEvent(Layout, logEvent);
        lock (Lock)
        {
            Lines.Enqueue(line);
            while (Lines.Count > _capacity)
                Lines.Dequeue();
        }
    }

    public static IReadOnlyList<string> Snapshot()
    {
        lock (Lock)
            return Lines.ToArray();
    }
}
