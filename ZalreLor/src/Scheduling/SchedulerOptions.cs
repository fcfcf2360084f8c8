namespace ZalreLor.Scheduling;

/// <summary>
/// Knobs of the unified scheduler. The defaults are the production
/// compromise between throughput (own-tape affinity) and responsiveness;
/// <see cref="TimeSpan.Zero"/> for <see cref="StarvationAfter"/> makes every
/// waiting queue count as starving at once.
/// </summary>
public sealed class SchedulerOptions
{
    /// <summary>A queue whose oldest work waited at least this long is
    /// 'starving' and beats own-tape affinity and the writable shortcut.</summary>
    public TimeSpan StarvationAfter { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>How long a bulk drive stays on its own tape for burst arrivals
    /// before it drains the interactive queue.</summary>
    public TimeSpan BackgroundIdleAfter { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Elevator anti-starvation bound: a same-tape re-seek is skipped
    /// only while the task waited less than this.</summary>
    public TimeSpan ElevatorMaxWait { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Elevator bypass bound: a unit overtaken this many times runs
    /// on the next pass.</summary>
    public int ElevatorMaxBypasses { get; init; } = 4;
}
