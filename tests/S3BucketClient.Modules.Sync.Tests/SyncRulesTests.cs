using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.Planning;
using S3BucketClient.Modules.Sync.Domain.Services;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Tests;

/// <summary>The planner and conflict policy the runs rest on.</summary>
public sealed class PlannerTests
{
    private static readonly DateTimeOffset Then = new(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);

    private static TreeEntry File(string path, long size, DateTimeOffset modified, string? token = null) =>
        new(path, false, size, modified, token);

    private static SyncStateEntry State(string path, long size, DateTimeOffset localModified, string token) =>
        new(path, false, size, localModified.UtcTicks, token, size);

    private static Task<SyncPlan> PlanAsync(SyncMode mode, TreeEntry[] local, TreeEntry[] remote, SyncStateEntry[]? state = null,
        ConflictPolicy policy = ConflictPolicy.KeepBoth) =>
        new SyncPlanner().PlanAsync(new PlanInput(mode, policy,
            local.ToDictionary(entry => entry.Path), remote.ToDictionary(entry => entry.Path),
            (state ?? []).ToDictionary(entry => entry.Path), false, 0), CancellationToken.None);

    [Fact]
    public async Task CopyLeavesDestinationExtrasButMirrorDeletesThem()
    {
        TreeEntry[] local = [File("new.txt", 3, Then)];
        TreeEntry[] remote = [File("extra.txt", 5, Then, "e1")];

        var copy = await PlanAsync(SyncMode.CopyLocalToRemote, local, remote);
        var upload = Assert.Single(copy.Actions);
        Assert.Equal((SyncActionKind.Upload, "new.txt", SyncReason.NewLocal), (upload.Kind, upload.Path, upload.Reason));

        var mirror = await PlanAsync(SyncMode.MirrorLocalToRemote, local, remote);
        Assert.Contains(mirror.Actions, a => a.Kind == SyncActionKind.DeleteRemote && a.Path == "extra.txt" && a.Reason == SyncReason.NotOnSource);

        var fromRemote = await PlanAsync(SyncMode.MirrorRemoteToLocal, local, remote);
        Assert.Contains(fromRemote.Actions, a => a.Kind == SyncActionKind.DeleteLocal && a.Path == "new.txt");
        Assert.Contains(fromRemote.Actions, a => a.Kind == SyncActionKind.Download && a.Path == "extra.txt");
    }

    [Fact]
    public async Task OneWayUsesTheRememberedStateToFindChanges()
    {
        var state = State("a.txt", 3, Then, "t1");
        Assert.True((await PlanAsync(SyncMode.CopyLocalToRemote, [File("a.txt", 3, Then)], [File("a.txt", 3, Then.AddHours(1), "t1")], [state])).IsEmpty);

        var changed = await PlanAsync(SyncMode.CopyLocalToRemote, [File("a.txt", 4, Then.AddHours(2))], [File("a.txt", 3, Then, "t1")], [state]);
        Assert.Equal(SyncReason.ChangedLocal, Assert.Single(changed.Actions).Reason);

        // A copy never restores a changed destination; a mirror does.
        TreeEntry[] tampered = [File("a.txt", 9, Then, "t2")];
        Assert.True((await PlanAsync(SyncMode.CopyLocalToRemote, [File("a.txt", 3, Then)], tampered, [state])).IsEmpty);
        Assert.Equal(SyncReason.DifferentOnDestination,
            Assert.Single((await PlanAsync(SyncMode.MirrorLocalToRemote, [File("a.txt", 3, Then)], tampered, [state])).Actions).Reason);
    }

    [Theory]
    [InlineData(ConflictPolicy.KeepBoth, ConflictResolution.KeepBoth)]
    [InlineData(ConflictPolicy.LocalWins, ConflictResolution.LocalWins)]
    [InlineData(ConflictPolicy.RemoteWins, ConflictResolution.RemoteWins)]
    [InlineData(ConflictPolicy.Ask, ConflictResolution.Ask)]
    [InlineData(ConflictPolicy.NewerWins, ConflictResolution.LocalWins)]
    public async Task TwoWayBothChangedFollowsTheConflictPolicy(ConflictPolicy policy, ConflictResolution expected)
    {
        var plan = await PlanAsync(SyncMode.TwoWay,
            [File("doc.txt", 10, Then.AddHours(3))], [File("doc.txt", 12, Then.AddHours(1), "t2")],
            [State("doc.txt", 8, Then, "t1")], policy);

        var conflict = Assert.Single(plan.Actions);
        Assert.Equal((SyncActionKind.Conflict, SyncReason.BothChanged, expected), (conflict.Kind, conflict.Reason, conflict.Resolution));
    }

    [Fact]
    public async Task TwoWayDeletionsFollowTheUnchangedSideAndEditsWin()
    {
        var state = State("doc.txt", 8, Then, "t1");
        var deletedRemotely = await PlanAsync(SyncMode.TwoWay, [File("doc.txt", 8, Then)], [], [state]);
        Assert.Equal((SyncActionKind.DeleteLocal, SyncReason.DeletedRemotely), (deletedRemotely.Actions[0].Kind, deletedRemotely.Actions[0].Reason));

        var editedThenDeleted = await PlanAsync(SyncMode.TwoWay, [File("doc.txt", 9, Then.AddHours(1))], [], [state]);
        Assert.Equal((SyncActionKind.Upload, SyncReason.RestoredAfterDeletion), (editedThenDeleted.Actions[0].Kind, editedThenDeleted.Actions[0].Reason));

        var deletedLocally = await PlanAsync(SyncMode.TwoWay, [], [File("doc.txt", 8, Then, "t1")], [state]);
        Assert.Equal(SyncActionKind.DeleteRemote, deletedLocally.Actions[0].Kind);

        var typeMismatch = await PlanAsync(SyncMode.TwoWay, [new TreeEntry("x", true, 0, Then)], [File("x", 1, Then, "t")]);
        Assert.Equal((SyncActionKind.Conflict, ConflictResolution.Ask), (typeMismatch.Actions[0].Kind, typeMismatch.Actions[0].Resolution));
    }

    [Fact]
    public void DeleteThresholdIsStrictOnCountAndPercent()
    {
        SyncPlan Deleting(int deletes, int remoteFiles) => new(
            [.. Enumerable.Range(0, deletes).Select(i => new SyncAction(i, SyncActionKind.DeleteRemote, $"f{i}", false, 1, SyncReason.NotOnSource, null, null))],
            [], 0, remoteFiles, 0, 0);

        Assert.False(Deleting(20, 200).ExceedsDeleteThreshold(10, 500));
        Assert.True(Deleting(21, 200).ExceedsDeleteThreshold(10, 500));
        Assert.True(Deleting(6, 1000).ExceedsDeleteThreshold(100, 5));
        Assert.False(Deleting(0, 0).ExceedsDeleteThreshold(0, 0));
    }

    [Fact]
    public void ConflictCopiesGetAFreeNameBesideTheOriginal()
    {
        var at = new DateTimeOffset(2026, 4, 9, 14, 2, 0, TimeSpan.Zero);
        var first = "docs/invoice (konflikt PC 2026-04-09 14-02).pdf";
        Assert.Equal(first, ConflictNames.Create("docs/invoice.pdf", "PC", at, _ => false));
        Assert.Equal("docs/invoice (konflikt PC 2026-04-09 14-02 2).pdf", ConflictNames.Create("docs/invoice.pdf", "PC", at, name => name == first));
        Assert.Equal(".env (konflikt PC 2026-04-09 14-02)", ConflictNames.Create(".env", "PC", at, _ => false));
    }
}

/// <summary>When jobs are due, which files a job leaves out, and what runs without a license.</summary>
public sealed class ScheduleExclusionAndLicenceTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 4, 12, 0, 0, TimeSpan.Zero); // a Wednesday

    [Fact]
    public void ScheduleGivesTheNextRun()
    {
        var utc = TimeZoneInfo.Utc;
        Assert.Null(ScheduleCalculator.NextRun(new SyncJob(), Now, utc));

        var interval = new SyncJob { Schedule = new SyncSchedule { Kind = ScheduleKind.Interval, IntervalMinutes = 30 } };
        Assert.Equal(Now, ScheduleCalculator.NextRun(interval, Now, utc));
        interval.LastAttemptUtc = Now.AddMinutes(-10);
        Assert.Equal(Now.AddMinutes(20), ScheduleCalculator.NextRun(interval, Now, utc));
        Assert.False(ScheduleCalculator.IsDue(interval, Now, utc));

        // 03:00 on Mondays only: after Wednesday noon the next one is Monday the 9th.
        var atTime = new SyncJob
        {
            LastAttemptUtc = Now,
            Schedule = new SyncSchedule { Kind = ScheduleKind.AtTime, TimeOfDayMinutes = 180, Days = [DayOfWeek.Monday] },
        };
        Assert.Equal(new DateTimeOffset(2026, 3, 9, 3, 0, 0, TimeSpan.Zero), ScheduleCalculator.NextRun(atTime, Now, utc));

        // A watched manual job still gets its periodic full scan.
        var watched = new SyncJob { WatchLocalChanges = true, FullScanMinutes = 60, LastAttemptUtc = Now };
        Assert.Equal(Now.AddHours(1), ScheduleCalculator.NextRun(watched, Now, utc));
    }

    [Fact]
    public void ExclusionsFollowTheGitignoreSubset()
    {
        var matcher = new ExclusionMatcher(["*.tmp", "build/", "/docs/secret.txt", "!keep.tmp"], caseSensitive: true);
        Assert.True(matcher.IsExcluded("deep/down/x.tmp", isDirectory: false));
        Assert.False(matcher.IsExcluded("deep/keep.tmp", isDirectory: false));
        Assert.True(matcher.IsExcluded("src/build", isDirectory: true));
        Assert.False(matcher.IsExcluded("src/build", isDirectory: false));
        Assert.True(matcher.IsExcluded("docs/secret.txt", isDirectory: false));
        Assert.False(matcher.IsExcluded("other/docs/secret.txt", isDirectory: false));
        Assert.False(new ExclusionMatcher(["*.TMP"], caseSensitive: true).IsExcluded("a.tmp", false));
        Assert.True(new ExclusionMatcher(["*.TMP"], caseSensitive: false).IsExcluded("a.tmp", false));
    }

    [Fact]
    public void WithoutLicenseOneCopyJobRunsManually()
    {
        var free = LicenseFeatures.Free;
        var copy = new SyncJob { Mode = SyncMode.CopyRemoteToLocal };
        Assert.Empty(SyncLicenseRules.Violations(copy, free));
        Assert.Equal(3, SyncLicenseRules.Violations(new SyncJob
        {
            Mode = SyncMode.TwoWay, WatchLocalChanges = true, Schedule = new SyncSchedule { Kind = ScheduleKind.Interval },
        }, free).Count);
        Assert.Single(SyncLicenseRules.Violations(new SyncJob { Mode = SyncMode.MirrorLocalToRemote }, free));
        Assert.True(SyncLicenseRules.CanAddJob(0, free));
        Assert.False(SyncLicenseRules.CanAddJob(1, free));

        // The oldest job that needs nothing licensed keeps the free slot; a licensed-only job never takes it.
        var created = DateTimeOffset.UtcNow;
        var twoWay = new SyncJob { Mode = SyncMode.TwoWay, CreatedUtc = created.AddHours(-2) };
        var older = new SyncJob { CreatedUtc = created.AddHours(-1) };
        var newer = new SyncJob { CreatedUtc = created };
        SyncJob[] all = [newer, twoWay, older];
        Assert.Null(SyncLicenseRules.PauseReason(older, free, all));
        Assert.NotNull(SyncLicenseRules.PauseReason(newer, free, all));
        Assert.NotNull(SyncLicenseRules.PauseReason(twoWay, free, all));
        Assert.All(all, job => Assert.Null(SyncLicenseRules.PauseReason(job, LicenseFeatures.Pro, all)));
    }
}
