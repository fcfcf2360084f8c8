using System.Net;
using System.Text;
using System.Text.Json;

namespace ZalreLor.Tests;

/// <summary>
/// One test per job of the control service, through RemoteControl and the real MediaChangerTool
/// over the fake mtx, mt-st, ltfs and mkltfs of stubs/tape-library.
/// </summary>
public class RouteTests
{
    [Fact]
    public async Task Load_scans_every_tape_and_mounts_the_filesystem()
    {
        await using var lib = await FakeLibrary.StartAsync("LA");
        Assert.False(FakeLibrary.IsMounted(lib.Mount));

        // Of loads sent together, one starts and the others are refused.
        var loads = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => lib.SendAsync("load")));
        Assert.Single(loads, l => l.Status == HttpStatusCode.OK);
        await lib.WaitForStatusAsync("Loaded");

        Assert.True(FakeLibrary.IsMounted(lib.Mount));
        var startup = await lib.JsonAsync("startup");
        Assert.Equal("Done", startup.GetProperty("phase").GetString());
        Assert.Equal(3, startup.GetProperty("tapesScanned").GetInt32());
        var tapes = await lib.JsonAsync("tapes");
        Assert.Equal([lib.Label(1), lib.Label(2), lib.Label(3)],
            tapes.GetProperty("tapes").EnumerateArray().Select(t => t.GetProperty("label").GetString()).Order());
        Assert.Equal(3, tapes.GetProperty("counts").GetProperty("online").GetInt32());
        // A second load is refused while loaded.
        Assert.Equal(HttpStatusCode.InternalServerError, (await lib.SendAsync("load")).Status);

        // Of unloads sent together, one runs and the others are refused.
        var unloads = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => lib.SendAsync("unload")));
        Assert.Single(unloads, u => u.Status == HttpStatusCode.OK);
        await lib.WaitForStatusAsync("Unloaded");
    }

    [Fact]
    public async Task A_tape_whose_source_slot_the_changer_does_not_name_is_unloaded_into_an_empty_slot()
    {
        // The third cartridge sits in the drive and mtx names no slot it came from.
        await using var lib = await FakeLibrary.StartAsync("OS", edit: c =>
        {
            var state = Path.Combine(Path.GetDirectoryName(c.DatabasePath)!, "library.json");
            File.WriteAllText(state, File.ReadAllText(state)
                .Replace("\"tape\": null", "\"tape\": \"OS0003L8\"").Replace("\"OS0003L8\"\n", "null\n"));
        });

        var slots = JsonDocument.Parse(File.ReadAllText(Path.Combine(lib.Root, "library.json"))).RootElement.GetProperty("slots");
        Assert.Equal(lib.Label(3), slots[2].GetString());
    }

    [Fact]
    public async Task Files_written_to_the_mount_land_on_a_tape_and_read_back_after_unload_and_load()
    {
        await using var lib = await FakeLibrary.StartAsync("WR", partSizeMB: 1);
        await lib.LoadAsync();
        var small = Encoding.UTF8.GetBytes("hello tape");
        var large = new byte[2_500_000];
        new Random(7).NextBytes(large);
        await lib.WriteAsync("dir/small.txt", small);
        await lib.WriteAsync("large.bin", large);

        // Every data file on tape has its descriptor beside it; the large file became parts plus a part list.
        // small.txt, three parts and the part list of large.bin.
        var onTape = await lib.WaitForDataFilesAsync(5);
        var descriptors = onTape.Select(f => JsonDocument.Parse(File.ReadAllText(f + ".idx")).RootElement).ToList();
        Assert.Contains(descriptors, d => d.GetProperty("Path").GetString() == "/dir/small.txt" && d.GetProperty("Size").GetInt64() == small.Length);
        var list = descriptors.Single(d => d.GetProperty("Path").GetString() == "/large.bin");
        Assert.True(list.GetProperty("IsPartialFileDescriptor").GetBoolean());
        Assert.Equal(large.Length, list.GetProperty("Size").GetInt64());

        await lib.UnloadAsync();
        Assert.False(FakeLibrary.IsMounted(lib.Mount));
        await lib.LoadAsync();

        Assert.Equal(3, (await lib.JsonAsync("startup")).GetProperty("cacheHits").GetInt32());
        Assert.Equal(small, lib.Read("dir/small.txt"));
        Assert.Equal(large, lib.Read("large.bin"));

        // A write that goes back into what the handle already wrote is refused, not appended.
        Assert.Throws<InvalidOperationException>(() => FakeLibrary.Shell(
            $"python3 -c 'import os,sys;fd=os.open(sys.argv[1],os.O_WRONLY|os.O_CREAT);os.write(fd,bytes(4));os.lseek(fd,0,0);os.write(fd,bytes([74]))' '{Path.Combine(lib.Mount, "seek.bin")}'"));
    }

    [Fact]
    public async Task Routes_that_need_a_loaded_library_are_refused_while_unloaded()
    {
        await using var lib = await FakeLibrary.StartAsync("UN");

        Assert.Equal(HttpStatusCode.Conflict, (await lib.SendAsync("tapes")).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await lib.SendAsync("copies")).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await lib.SendAsync("verify?label=" + lib.Label(1), post: true)).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await lib.SendAsync("reclamation/start?label=" + lib.Label(1), post: true)).Status);
        var unload = await lib.SendAsync("unload");
        Assert.Equal((HttpStatusCode.InternalServerError, "Tape library is not loaded"), unload);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await lib.SendAsync("cache/flush")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await lib.SendAsync("nothing-here")).Status);
        Assert.Equal("Unloaded", await lib.GetAsync("status"));
    }

    [Fact]
    public async Task A_drive_map_that_points_at_a_missing_device_faults_the_service()
    {
        await using var lib = await FakeLibrary.StartAsync("FM",
            edit: c => c.Changers[0].DevicePath += "-missing", startStatus: "Faulted");

        Assert.Equal(HttpStatusCode.InternalServerError, (await lib.SendAsync("load")).Status);
        Assert.Contains("eldalin_tape_filesystem_state{state=\"Faulted\"} 1", await lib.GetAsync("metrics"));
    }

    [Fact]
    public async Task Diagnostics_routes_answer_from_the_loaded_state()
    {
        await using var lib = await FakeLibrary.StartAsync("DI");
        await lib.LoadAsync();
        await lib.WriteAsync("a.txt", "abc");
        await lib.WaitForDataFilesAsync(1);

        var tapes = (await lib.JsonAsync("tapes")).GetProperty("tapes").EnumerateArray().ToList();
        var written = tapes.Single(t => t.GetProperty("files").GetInt32() == 1);
        Assert.Equal(3, written.GetProperty("liveBytes").GetInt64());
        Assert.True(written.GetProperty("loaded").GetBoolean());

        var health = await lib.JsonAsync("health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal(3, health.GetProperty("tapes").GetArrayLength());

        var metrics = await lib.GetAsync("metrics");
        Assert.Contains("eldalin_tape_filesystem_state{state=\"Loaded\"} 1", metrics);
        Assert.Contains("eldalin_tape_tapes 3", metrics);
        Assert.Contains($"eldalin_tape_drive_tape_loaded{{drive=\"0\",tape=\"{written.GetProperty("label").GetString()}\"}} 1", metrics);

        var scheduler = await lib.JsonAsync("scheduler");
        Assert.True(scheduler.GetProperty("totals").GetProperty("completed").GetInt64() >= 1);
        var performance = await lib.JsonAsync("performance");
        Assert.Equal(256, performance.GetProperty("configuration").GetProperty("partSizeMB").GetInt32());
        Assert.Contains("Tape library loaded", await lib.GetAsync("logs"));
    }

    [Fact]
    public async Task Inventory_cache_is_listed_and_a_flushed_tape_is_scanned_again()
    {
        await using var lib = await FakeLibrary.StartAsync("IC");
        await lib.LoadAsync();
        Assert.Equal(3, (await lib.JsonAsync("cache/list")).GetArrayLength());

        var flushed = await lib.JsonAsync("cache/flush?label=" + lib.Label(2), post: true);
        Assert.Equal(1, flushed.GetProperty("removed").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await lib.SendAsync("cache/flush?label=" + lib.Label(2), post: true)).Status);

        await lib.UnloadAsync();
        await lib.LoadAsync();
        var startup = await lib.JsonAsync("startup");
        Assert.Equal(2, startup.GetProperty("cacheHits").GetInt32());
        Assert.Equal(1, startup.GetProperty("tapesScanned").GetInt32());
    }

    [Fact]
    public async Task Verify_reports_a_consistent_tape_and_finds_a_descriptor_removed_from_tape()
    {
        await using var lib = await FakeLibrary.StartAsync("VE");
        await lib.LoadAsync();
        await lib.WriteAsync("a.txt", "abc");
        await lib.WriteAsync("b.txt", "defg");
        await lib.WaitForDataFilesAsync(2);
        var label = Enumerable.Range(1, 3).Select(lib.Label).Single(l => lib.DataFiles(l).Length == 2);

        var report = await lib.JsonAsync("verify?label=" + label, post: true);
        Assert.True(report.GetProperty("Consistent").GetBoolean());
        Assert.Equal(2, report.GetProperty("IdxOnTape").GetInt32());

        // The tape loses one descriptor while it sits in its slot.
        await lib.UnloadAsync();
        var gone = lib.DataFiles(label)[0];
        File.Delete(gone + ".idx");
        await lib.LoadAsync();

        report = await lib.JsonAsync("verify?label=" + label, post: true);
        Assert.False(report.GetProperty("Consistent").GetBoolean());
        Assert.Contains(Path.GetFileName(gone), report.GetProperty("MissingOnTape").EnumerateArray().Select(e => e.GetString()));
        Assert.Single((await lib.JsonAsync("verify")).EnumerateArray());
    }

    [Fact]
    public async Task Scrub_hashes_every_file_and_reports_altered_content()
    {
        await using var lib = await FakeLibrary.StartAsync("SC");
        await lib.LoadAsync();
        await lib.WriteAsync("a.txt", "abcdef");
        await lib.WriteAsync("b.txt", "ghijkl");
        await lib.WaitForDataFilesAsync(2);
        var label = Enumerable.Range(1, 3).Select(lib.Label).Single(l => lib.DataFiles(l).Length == 2);

        // One file's bytes change on tape (same length) while the tape sits in its slot.
        await lib.UnloadAsync();
        var altered = lib.DataFiles(label)[0];
        await File.WriteAllTextAsync(altered, "XXXXXX");
        await lib.LoadAsync();

        var started = await lib.JsonAsync("scrub/start?label=" + label, post: true);
        Assert.Equal(label, started.GetProperty("started")[0].GetString());
        var scrub = await lib.PollAsync("scrub", s => s.GetProperty("job").ValueKind == JsonValueKind.Object
                                                      && s.GetProperty("job").GetProperty("status").GetString() != "Running");
        var job = scrub.GetProperty("job");
        Assert.Equal(2, job.GetProperty("checkedFiles").GetInt32());
        Assert.Equal(1, job.GetProperty("failedFiles").GetInt32());
        var failure = scrub.GetProperty("results").EnumerateArray().Single(r => r.GetProperty("label").GetString() == label)
            .GetProperty("failures").EnumerateArray().Single();
        Assert.Equal(Path.GetFileName(altered), failure.GetProperty("basename").GetString());
    }

    [Fact]
    public async Task Reclamation_drains_a_tape_onto_the_others_and_formats_it_back_into_the_pool()
    {
        await using var lib = await FakeLibrary.StartAsync("RC");
        await lib.LoadAsync();
        await lib.WriteAsync("a.txt", "first");
        await lib.WriteAsync("b.txt", "second");
        await lib.WaitForDataFilesAsync(2);
        var label = Enumerable.Range(1, 3).Select(lib.Label).Single(l => lib.DataFiles(l).Length == 2);

        var start = await lib.JsonAsync($"reclamation/start?label={label}&verify=true", post: true);
        Assert.Equal(label, start.GetProperty("started").GetString());
        var report = await lib.PollAsync("reclamation", r => r.GetProperty("job").GetProperty("status").GetString() != "Running");
        Assert.Equal("Drained", report.GetProperty("job").GetProperty("status").GetString());
        Assert.Equal(2, report.GetProperty("job").GetProperty("movedFiles").GetInt32());
        Assert.Equal(2, Enumerable.Range(1, 3).Select(lib.Label).Where(l => l != label).Sum(l => lib.DataFiles(l).Length));

        var format = await lib.SendAsync($"reclamation/format?label={label}&confirm={label}", post: true);
        Assert.Equal(HttpStatusCode.Accepted, format.Status);
        await lib.PollAsync("reclamation", r => r.GetProperty("tapes").EnumerateArray()
            .Single(t => t.GetProperty("label").GetString() == label).GetProperty("reclamationStatus").ValueKind == JsonValueKind.Null);
        Assert.Empty(Directory.GetFiles(lib.TapeData(label)));
        Assert.Equal("first", lib.ReadText("a.txt"));
        Assert.Equal("second", lib.ReadText("b.txt"));
    }

    const string Creator = "0a1b2c3d-0000-4000-8000-00000000abcd";

    static string resource(long id, string ext) => $"{Creator}_t_{id:D10}.{ext}";

    [Fact]
    public async Task Copy_catalog_lists_a_complete_copy_plans_its_restore_and_repairs_a_missing_header()
    {
        await using var lib = await FakeLibrary.StartAsync("CP");
        await lib.LoadAsync();
        var footer = new { id = "copy-1", type = 0, created_ms = 1_700_000_000_000L, label = "nightly", resources = new[] { new { Extension = "da4", Size = 5L } } };
        await lib.WriteAsync("backup/" + resource(1, "fo4"), JsonSerializer.Serialize(footer));
        await lib.WriteAsync("backup/" + resource(1, "he4"), "head");
        await lib.WriteAsync("backup/" + resource(1, "da4"), "12345");
        await lib.WaitForDataFilesAsync(3);

        var copy = (await lib.JsonAsync("copies")).GetProperty("copies").EnumerateArray().Single();
        Assert.Equal("copy-1", copy.GetProperty("id").GetString());
        Assert.True(copy.GetProperty("complete").GetBoolean());
        Assert.True(copy.GetProperty("restorableNow").GetBoolean());
        var tape = copy.GetProperty("requiredTapes").EnumerateArray().Single().GetString();

        var plan = await lib.JsonAsync("copies/plan?id=copy-1&loadSeconds=10&unloadSeconds=5");
        Assert.Equal(tape, plan.GetProperty("tapes").EnumerateArray().Single().GetProperty("label").GetString());
        Assert.Equal(3, plan.GetProperty("files").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await lib.SendAsync("copies/plan?id=none")).Status);

        FakeLibrary.Shell($"rm {lib.Mount}/backup/{resource(1, "he4")}");
        Assert.False((await lib.JsonAsync("copies")).GetProperty("copies")[0].GetProperty("complete").GetBoolean());
        var dryRun = await lib.JsonAsync("copies/repair-headers", post: true);
        Assert.Equal(1, dryRun.GetProperty("missingCount").GetInt32());
        Assert.Equal(HttpStatusCode.Accepted, (await lib.SendAsync("copies/repair-headers?dryRun=false", post: true)).Status);
        var repaired = await lib.PollAsync("copies/repair-headers", r => r.GetProperty("status").GetString() != "Running");
        Assert.Equal(1, repaired.GetProperty("createdCount").GetInt32());
        Assert.Contains(resource(1, "he4"), FakeLibrary.Shell($"ls {lib.Mount}/backup"));
    }

    [Fact]
    public async Task Stop_ends_the_service_and_releases_every_mount()
    {
        await using var lib = await FakeLibrary.StartAsync("ST");
        await lib.LoadAsync();
        await lib.WriteAsync("a.txt", "kept");
        await lib.WaitForDataFilesAsync(1);

        var stop = await lib.SendAsync("stop");
        Assert.Equal((HttpStatusCode.OK, ""), stop);
        await lib.StopServiceAsync();

        Assert.False(FakeLibrary.IsMounted(lib.Mount));
        Assert.DoesNotContain(File.ReadAllLines("/proc/mounts"), l => l.StartsWith("ltfs:" + lib.Root));
        var label = Enumerable.Range(1, 3).Select(lib.Label).Single(l => lib.DataFiles(l).Length == 1);
        Assert.Equal("kept", await File.ReadAllTextAsync(lib.DataFiles(label)[0]));
    }
}
