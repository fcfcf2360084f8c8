using ZalreLor.Copies;
using ZalreLor.Diagnostics;
using ZalreLor.Library;
using ZalreLor.Scheduling;

namespace ZalreLor.Tests;

/// <summary>The pure rules the jobs rest on: read elevator, scheduling policy, restore planner, copy catalog, metrics text.</summary>
public class RulesTests
{
    static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    static QueuedTask read(ulong? block, DateTime enqueued, int bypassed = 0) => new()
    {
        Task = new ReadWriteTask { Action = EActionType.Read },
        Tcs = new TaskCompletionSource<ReadWriteTaskResult>(),
        Kind = default,
        EnqueuedUtc = enqueued,
        Position = block is { } b ? new TapePosition('b', b) : null,
        Bypassed = bypassed
    };

    [Fact]
    public void Elevator_serves_nearest_ahead_then_wraps_and_guards_against_starvation()
    {
        var q = new LinkedList<QueuedTask>([read(70, Now), read(20, Now), read(55, Now)]);
        var max = TimeSpan.FromMinutes(1);
        Assert.Equal(55UL, ReadElevator.Select(q, new TapePosition('b', 50), Now, max).Value.Position!.Value.Block);
        Assert.Equal(20UL, ReadElevator.Select(q, new TapePosition('b', 80), Now, max).Value.Position!.Value.Block);
        Assert.Equal(20UL, ReadElevator.Select(q, null, Now, max).Value.Position!.Value.Block);

        // An aged or often bypassed oldest task is served first, whatever its position.
        var aged = new LinkedList<QueuedTask>([read(900, Now - TimeSpan.FromMinutes(2)), read(10, Now)]);
        Assert.Same(aged.First, ReadElevator.Select(aged, new TapePosition('b', 0), Now, max));
        var bypassed = new LinkedList<QueuedTask>([read(900, Now, bypassed: 4), read(10, Now)]);
        Assert.Same(bypassed.First, ReadElevator.Select(bypassed, new TapePosition('b', 0), Now, max, maxBypasses: 4));

        // A task without a known position is not reorderable: nothing behind it jumps ahead.
        var barrier = new LinkedList<QueuedTask>([read(90, Now), read(null, Now), read(5, Now)]);
        Assert.Equal(90UL, ReadElevator.Select(barrier, new TapePosition('b', 0), Now, max).Value.Position!.Value.Block);
        var unpositioned = new LinkedList<QueuedTask>([read(null, Now), read(5, Now)]);
        Assert.Same(unpositioned.First, ReadElevator.Select(unpositioned, null, Now, max));
    }

    [Fact]
    public void Scheduling_policy_stages()
    {
        var options = new SchedulerOptions { StarvationAfter = TimeSpan.FromMinutes(5) };
        var self = new DriveView(0, LoadedTapeId: 1, ClaimedTapeId: null, LoadedTapeWritable: true);
        var fresh = Now - TimeSpan.FromSeconds(10);
        var old = Now - TimeSpan.FromMinutes(10);

        // Own tape affinity beats a writable load and other queues.
        var d = SchedulingPolicy.Choose(self, [], [new TapeQueueView(1, 1, fresh), new TapeQueueView(2, 1, fresh)], 3, fresh, Now, options);
        Assert.Equal((EDecisionKind.Tape, 1u), (d.Kind, d.TapeId));

        // A starving queue on another tape wins over own tape.
        d = SchedulingPolicy.Choose(self, [], [new TapeQueueView(1, 1, fresh), new TapeQueueView(2, 1, old)], 0, null, Now, options);
        Assert.Equal((EDecisionKind.Tape, 2u), (d.Kind, d.TapeId));

        // Starving writes that are older than every starving queue go first.
        d = SchedulingPolicy.Choose(self, [], [new TapeQueueView(2, 1, old)], 1, old - TimeSpan.FromMinutes(1), Now, options);
        Assert.Equal(EDecisionKind.Write, d.Kind);

        // No own work: pending writes go to the writable loaded tape.
        d = SchedulingPolicy.Choose(self, [], [new TapeQueueView(2, 1, fresh)], 1, fresh, Now, options);
        Assert.Equal(EDecisionKind.Write, d.Kind);

        // A tape held by another drive is never taken; a loaded drive leaves switching to a free empty one.
        var other = new DriveView(1, LoadedTapeId: 2, ClaimedTapeId: null, LoadedTapeWritable: false);
        d = SchedulingPolicy.Choose(self with { LoadedTapeWritable = false }, [other], [new TapeQueueView(2, 1, old)], 0, null, Now, options);
        Assert.Equal(EDecisionKind.None, d.Kind);
        var freeDrive = new DriveView(1, null, null, false);
        d = SchedulingPolicy.Choose(self with { LoadedTapeWritable = false }, [freeDrive], [new TapeQueueView(3, 1, fresh)], 0, null, Now, options);
        Assert.Equal(EDecisionKind.None, d.Kind);
        d = SchedulingPolicy.Choose(freeDrive, [self], [new TapeQueueView(3, 1, fresh)], 0, null, Now, options);
        Assert.Equal((EDecisionKind.Tape, 3u), (d.Kind, d.TapeId));
    }

    [Fact]
    public void Restore_planner_uses_loaded_tapes_balances_lanes_and_puts_offline_tapes_last()
    {
        var options = new RestorePlanOptions { ReadMBps = 1, LoadSeconds = 10, UnloadSeconds = 5, PerObjectSeconds = 0 };
        const long mb = 1_048_576;
        var plan = RestorePlanner.Plan(
            [
                new RestoreTapeDemand("A", false, 1, 1, 100 * mb),
                new RestoreTapeDemand("B", false, 1, 1, 50 * mb),
                new RestoreTapeDemand("B", false, 1, 1, 10 * mb),
                new RestoreTapeDemand("C", true, 1, 1, 5 * mb),
                new RestoreTapeDemand("E", false, 0, 0, 0),
            ],
            [new RestoreDrive(0, "B"), new RestoreDrive(1, null)],
            options);

        var b = plan.Steps.Single(s => s.Label == "B");
        Assert.False(b.NeedsLoad);
        Assert.Equal(60, b.ReadSeconds);
        var a = plan.Steps.Single(s => s.Label == "A");
        Assert.Equal(1, a.DriveId);
        Assert.Equal(10, a.StartSeconds);
        var c = plan.Steps.Single(s => s.Label == "C");
        Assert.True(c.Offline);
        Assert.Equal(plan.Steps.Count, c.Order);
        Assert.Equal(["C"], plan.TapesToInsert);
        Assert.DoesNotContain(plan.Steps, s => s.Label == "E");
        Assert.Equal(2, plan.Loads);
        Assert.Equal(110, plan.OnlineEstimatedSeconds);

        var copy = new CopyEntry { Id = "c", ResourceBase = "c", Type = "Full", Chain = ["c"], MissingFiles = [], SizeMismatches = [], RequiredTapes = ["A", "C"], Complete = true };
        var availability = RestorePlanner.Availability(copy, new HashSet<string> { "C" });
        Assert.Equal(["C"], availability.RequiredTapesOffline);
        Assert.False(availability.RestorableNow);
    }

    const string Creator = "0a1b2c3d-0000-4000-8000-00000000abcd";

    static CatalogFile file(string ext, long id, long size = 10, string tape = "T1", bool known = true) =>
        new($"/backup/{StorageResourceName.Format(Creator, "t", id, ext)}", StorageResourceName.Format(Creator, "t", id, ext), size, [tape], known);

    [Fact]
    public void Copy_catalog_walks_chains_and_checks_resources_sizes_and_dedup_sessions()
    {
        var footers = new Dictionary<string, FooterInfo>
        {
            [file("fo4", 1).FileName] = new() { Id = "full", Type = 0, CreationDateUtcMs = 1000, Resources = [new("da4", 10)] },
            [file("fo4", 2).FileName] = new() { Id = "inc", Type = 2, PreviousId = "full", CreationDateUtcMs = 2000, Resources = [new("da4", 99)] },
            [file("fo4", 3).FileName] = new() { Id = "orphan", PreviousId = "gone", CreationDateUtcMs = 3000 },
            [file("fo4", 4).FileName] = new() { Id = "dedup", CreationDateUtcMs = 4000, DeduplicationSession = Creator + ":t:7" },
        };
        var files = new List<CatalogFile>
        {
            file("fo4", 1), file("he4", 1), file("da4", 1),
            file("fo4", 2), file("he4", 2), file("da4", 2, tape: "T2"),
            file("fo4", 3), file("he4", 3),
            file("fo4", 4), file("he4", 4), file("se4", 7, tape: "T3"), file("tr4", 8), file("bl4", 9),
            file("fo4", 5),
        };
        var session = file("se4", 7).FileName;
        var transaction = file("tr4", 8).FileName;
        StorageMetadataEntry meta(CatalogFile f) =>
            footers.TryGetValue(f.FileName, out var info) ? new StorageMetadataEntry { Footer = info }
            : f.FileName == session ? new StorageMetadataEntry { Session = new SessionInfo { Transactions = ["t:8"] } }
            : f.FileName == transaction ? new StorageMetadataEntry { Transaction = new TransactionInfo { Tag = "t", Blobs = [9], Arrays = [10] } }
            : null!;

        var result = CopyCatalog.Build(files, meta);
        Assert.Equal(1, result.FootersWithoutMetadata);
        Assert.Equal(["full", "inc", "orphan", "dedup"], result.Copies.Select(c => c.Id));

        var full = result.Copies[0];
        Assert.True(full.Complete);
        Assert.Equal("Full", full.Type);
        var inc = result.Copies[1];
        Assert.Equal(["full", "inc"], inc.Chain);
        Assert.Equal(["T1", "T2"], inc.RequiredTapes);
        Assert.Single(inc.SizeMismatches);
        Assert.False(inc.Complete);
        Assert.False(result.Copies[2].ChainComplete);
        var dedup = result.Copies[3];
        Assert.True(dedup.Deduplicated);
        Assert.True(dedup.DeduplicationResolved);
        Assert.Equal([StorageResourceName.Format(Creator, "t", 10, "ar4")], dedup.MissingFiles);
    }

    [Fact]
    public void Prometheus_writer_formats_escapes_and_refuses_duplicate_families()
    {
        var w = new PrometheusTextWriter();
        w.Family("x", "gauge", "help \\ with\nnewline", [new PrometheusTextWriter.Sample(0.5, ("drive", "a\"b\\c\nd"))]);
        w.Family("empty", "gauge", "no samples", []);
        w.Summary("wait", "waits", [(1.5, 3L, new[] { ("action", "Read") })]);
        w.Gauge("inf", "inf", double.PositiveInfinity);
        Assert.Equal(
            "# HELP x help \\\\ with\\nnewline\n# TYPE x gauge\nx{drive=\"a\\\"b\\\\c\\nd\"} 0.5\n" +
            "# HELP wait waits\n# TYPE wait summary\nwait_sum{action=\"Read\"} 1.5\nwait_count{action=\"Read\"} 3\n" +
            "# HELP inf inf\n# TYPE inf gauge\ninf +Inf\n",
            w.ToString());
        Assert.Throws<InvalidOperationException>(() => w.Gauge("x", "again", 1));
        w.Gauge("empty", "now with a sample", 1);
    }
}
