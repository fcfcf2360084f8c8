using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Modules.Sync.UI.Tray;
using S3BucketClient.Modules.Sync.UI.ViewModels;
using ReactiveUI.Primitives;
using S3BucketClient.Shared.UI;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.Sync.Tests;

/// <summary>The sync jobs through SyncModule's registrations, against a local S3 server and temporary folders, unlicensed.</summary>
public sealed class SyncJobTests(MotoServer moto) : IClassFixture<MotoServer>
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task CopyLocalToRemote_PreviewRunRerunAndRestart()
    {
        var catalog = new TestCatalog();
        var connection = await moto.NewConnectionAsync(catalog);
        var local = Host.NewFolder("local");
        WriteLocal(local, "a.txt", "alpha");
        WriteLocal(local, "sub/b.txt", "bravo");
        WriteLocal(local, "scratch.tmp", "left out");

        var services = Host.Start(catalog);
        var jobs = services.GetRequiredService<SyncJobService>();
        var refused = await Assert.ThrowsAsync<SyncValidationException>(() =>
            jobs.SaveAsync(new SyncJob { Name = " ", LocalPath = "", ConnectionId = connection.ToString() }));
        Assert.Contains(Strings.NameRequired, refused.Problems);
        Assert.Contains(Strings.LocalFolderRequired, refused.Problems);

        var job = await jobs.SaveAsync(new SyncJob
        {
            Name = "Documents", LocalPath = local, ConnectionId = connection.ToString(), RemotePath = "/",
            Mode = SyncMode.CopyLocalToRemote, ExcludePatterns = ["*.tmp"],
        });

        var plan = await services.GetRequiredService<SyncEngine>().PreviewAsync(job, None);
        Assert.Equal(["a.txt", "sub/b.txt"], plan.Actions.Where(a => a.Kind == SyncActionKind.Upload).Select(a => a.Path).Order());
        Assert.Contains(plan.Actions, a => a.Kind == SyncActionKind.CreateRemoteDirectory && a.Path == "sub");
        Assert.Equal(1, plan.ExcludedEntries);

        var runner = services.GetRequiredService<SyncJobRunner>();
        var first = await runner.RunAsync(job.Id, SyncTrigger.Manual);
        Assert.Equal(SyncRunOutcome.Success, first!.Outcome);
        Assert.Equal(2, first.FilesUploaded);
        Assert.Equal("bravo", await RemoteTextAsync(services, connection, "/sub/b.txt"));
        Assert.Null(await RemoteEntryAsync(services, connection, "/scratch.tmp"));

        WriteLocal(local, "a.txt", "alpha, edited", DateTime.UtcNow.AddMinutes(1));
        var second = await runner.RunAsync(job.Id, SyncTrigger.Manual);
        Assert.Equal(1, second!.FilesUploaded);
        Assert.Equal("alpha, edited", await RemoteTextAsync(services, connection, "/a.txt"));
        Assert.Equal(2, (await services.GetRequiredService<ISyncHistoryStore>().GetAsync(job.Id, None)).Count);
        await services.DisposeAsync();

        // Restarted: the job and what was synced (the SQLite state) are still known, so nothing is due.
        await using var restarted = Host.Reopen(catalog);
        var again = Assert.Single(await restarted.GetRequiredService<SyncJobService>().GetAllAsync(None));
        Assert.True((await restarted.GetRequiredService<SyncEngine>().PreviewAsync(again, None)).IsEmpty);
    }

    [Fact]
    public async Task CopyRemoteToLocal_DownloadsWhatIsOnTheConnection()
    {
        var catalog = new TestCatalog();
        var connection = await moto.NewConnectionAsync(catalog);
        var local = Host.NewFolder("local");
        await using var services = Host.Start(catalog);
        var source = Host.NewFolder("upload");
        WriteLocal(source, "report.txt", "from the bucket");
        await using (var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(connection, readOnly: false, None))
        {
            await fileSystem.CreateDirectoryAsync("/reports", None);
            await fileSystem.UploadFileAsync(Path.Combine(source, "report.txt"), "/reports/report.txt", null, None);
        }

        var job = await services.GetRequiredService<SyncJobService>().SaveAsync(new SyncJob
        {
            Name = "Reports", LocalPath = local, ConnectionId = connection.ToString(), Mode = SyncMode.CopyRemoteToLocal,
        });
        var record = await services.GetRequiredService<SyncJobRunner>().RunAsync(job.Id, SyncTrigger.Manual);

        Assert.Equal(SyncRunOutcome.Success, record!.Outcome);
        Assert.Equal("from the bucket", await File.ReadAllTextAsync(Path.Combine(local, "reports", "report.txt")));
    }

    [Fact]
    public async Task Unlicensed_SecondJobIsPausedWithItsReason()
    {
        var (services, free, second, twoWay) = await StartWithThreeJobsAsync();
        await using var _ = services;

        var summaries = await services.GetRequiredService<SyncStatusService>().GetAsync(None);
        Assert.Equal(SyncJobStatus.NeverRun, summaries.Single(s => s.Job.Id == free.Id).Status);
        var paused = summaries.Single(s => s.Job.Id == second.Id);
        Assert.Equal(SyncJobStatus.Paused, paused.Status);
        Assert.Equal(string.Format(Strings.PausedJobLimit, LicenseFeatures.ActivationHint), paused.Detail);
        Assert.Equal(string.Format(Strings.PausedProJob, LicenseFeatures.ActivationHint), summaries.Single(s => s.Job.Id == twoWay.Id).Detail);

        // Adding one more is refused, and a scheduled run of a paused job fails with the licence reason.
        var refused = await Assert.ThrowsAsync<SyncValidationException>(() => services.GetRequiredService<SyncJobService>()
            .SaveAsync(new SyncJob { Name = "More", LocalPath = free.LocalPath, ConnectionId = free.ConnectionId }));
        Assert.Contains(SyncLicenseRules.JobLimitMessage, refused.Problems);
        var failure = await Assert.ThrowsAsync<SyncException>(() => services.GetRequiredService<SyncJobRunner>().RunAsync(second.Id, SyncTrigger.Schedule));
        Assert.Equal(SyncFailure.LicenseRequired, failure.Failure);
    }

    [AvaloniaFact]
    public async Task Unlicensed_RefusedManualRunSaysWhy()
    {
        var (services, _, second, _) = await StartWithThreeJobsAsync();
        await using var _s = services;
        var page = services.GetRequiredService<SyncViewModel>();
        await page.LoadAsync();

        var item = page.Jobs.Single(job => job.Id == second.Id);
        await item.RunNowCommand.Execute().ToTask();

        Assert.Equal(string.Format(Strings.PausedJobLimit, LicenseFeatures.ActivationHint), page.ErrorText);
        Assert.Empty(await services.GetRequiredService<ISyncHistoryStore>().GetAsync(second.Id, None));
    }

    [Fact]
    public async Task LocalDeletesGoToTheDesktopTrash()
    {
        var catalog = new TestCatalog();
        var connection = await moto.NewConnectionAsync(catalog);
        var local = Host.NewFolder("local");
        WriteLocal(local, "keep.txt", "kept");
        WriteLocal(local, "gone.txt", "only here");
        await using var services = Host.Start(catalog);
        await using (var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(connection, readOnly: false, None))
        {
            await fileSystem.UploadFileAsync(Path.Combine(local, "keep.txt"), "/keep.txt", null, None);
        }

        // A mirror needs a license, so the runner refuses it; the engine behind that gate deletes to the trash.
        var job = new SyncJob { Name = "Mirror", LocalPath = local, ConnectionId = connection.ToString(), Mode = SyncMode.MirrorRemoteToLocal };
        await services.GetRequiredService<ISyncJobRepository>().SaveAllAsync([job], None);
        Assert.Null(await services.GetRequiredService<SyncJobRunner>().RunAsync(job.Id, SyncTrigger.Manual));
        var result = await services.GetRequiredService<SyncEngine>().RunAsync(job, new SyncRunRequest(true), new SyncProgress(), None);

        Assert.Equal(SyncRunOutcome.Success, result.Outcome);
        Assert.False(File.Exists(Path.Combine(local, "gone.txt")));
        var trash = Path.Combine(Host.DataHome, "Trash");
        Assert.Equal("only here", await File.ReadAllTextAsync(Path.Combine(trash, "files", "gone.txt")));
        var info = await File.ReadAllTextAsync(Path.Combine(trash, "info", "gone.txt.trashinfo"));
        Assert.StartsWith("[Trash Info]\nPath=" + Path.Combine(local, "gone.txt"), info);
        Assert.Contains("\nDeletionDate=", info);
    }

    [Fact]
    public async Task TwoWayConflictIsRecordedAndResolved()
    {
        var catalog = new TestCatalog();
        var connection = await moto.NewConnectionAsync(catalog);
        var local = Host.NewFolder("local");
        WriteLocal(local, "plan.txt", "first");
        await using var services = Host.Start(catalog);
        var job = new SyncJob { Name = "Both ways", LocalPath = local, ConnectionId = connection.ToString(), Mode = SyncMode.TwoWay, ConflictPolicy = ConflictPolicy.Ask };
        await services.GetRequiredService<ISyncJobRepository>().SaveAllAsync([job], None);
        var engine = services.GetRequiredService<SyncEngine>();
        await engine.RunAsync(job, new SyncRunRequest(false), new SyncProgress(), None);

        // The same file changes on both sides.
        var other = Host.NewFolder("other");
        WriteLocal(other, "plan.txt", "remote edit");
        await using (var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(connection, readOnly: false, None))
        {
            await fileSystem.UploadFileAsync(Path.Combine(other, "plan.txt"), "/plan.txt", null, None);
        }
        WriteLocal(local, "plan.txt", "local edit", DateTime.UtcNow.AddMinutes(1));

        var result = await engine.RunAsync(job, new SyncRunRequest(false), new SyncProgress(), None);
        Assert.Equal(1, result.Execution!.Conflicts);
        var conflicts = services.GetRequiredService<IConflictStore>();
        Assert.Equal("plan.txt", Assert.Single(await conflicts.GetAsync(job.Id, None)).Path);
        Assert.Equal("remote edit", await RemoteTextAsync(services, connection, "/plan.txt"));

        await engine.ResolveConflictAsync(job, "plan.txt", ConflictResolution.LocalWins, None);
        Assert.Equal("local edit", await RemoteTextAsync(services, connection, "/plan.txt"));
        Assert.Empty(await conflicts.GetAsync(job.Id, None));
    }

    [Fact]
    public async Task CancelledRunStopsAndIsRecorded()
    {
        var catalog = new TestCatalog();
        var connection = await moto.NewConnectionAsync(catalog);
        var local = Host.NewFolder("local");
        WriteLocal(local, "a.txt", "alpha");
        await using var services = Host.Start(catalog);
        var job = await services.GetRequiredService<SyncJobService>().SaveAsync(new SyncJob
        {
            Name = "Cancelled", LocalPath = local, ConnectionId = connection.ToString(), Mode = SyncMode.CopyLocalToRemote,
        });
        var runner = services.GetRequiredService<SyncJobRunner>();
        // The run is cancelled (as the row's Cancel does) as soon as it shows up where the Browser watches runs.
        services.GetRequiredService<ISyncRunMonitor>().RunStarted += (_, _) => runner.Cancel(job.Id);

        var record = await runner.RunAsync(job.Id, SyncTrigger.Manual);

        Assert.Equal(SyncRunOutcome.Cancelled, record!.Outcome);
        Assert.Null(await RemoteEntryAsync(services, connection, "/a.txt"));
        Assert.Equal(SyncRunOutcome.Cancelled, Assert.Single(await services.GetRequiredService<ISyncHistoryStore>().GetAsync(job.Id, None)).Outcome);
        Assert.Empty(services.GetRequiredService<ISyncRunMonitor>().ActiveRuns);
    }

    [AvaloniaFact]
    public async Task TrayListsTheJobsRunsOneAndPausesAll()
    {
        var catalog = new TestCatalog();
        var connection = await moto.NewConnectionAsync(catalog);
        var local = Host.NewFolder("local");
        WriteLocal(local, "a.txt", "alpha");
        await using var services = Host.Start(catalog);
        var job = await services.GetRequiredService<SyncJobService>().SaveAsync(new SyncJob
        {
            Name = "Documents", LocalPath = local, ConnectionId = connection.ToString(), Mode = SyncMode.CopyLocalToRemote,
        });
        var tray = services.GetServices<ITrayContributor>().OfType<SyncTrayContributor>().Single();
        await TestUi.WaitUntil(() => tray.Status is not null);

        var items = tray.BuildMenuItems().Cast<NativeMenuItem>().ToList();
        Assert.Equal([Strings.TrayHeader, string.Format(Strings.TrayJob, "Documents", Strings.StatusNeverRun), Strings.PauseAll],
            items.Select(item => item.Header));
        ((INativeMenuItemExporterEventsImplBridge)items[1]).RaiseClicked();
        var history = services.GetRequiredService<ISyncHistoryStore>();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while ((await history.GetAsync(job.Id, None)).Count == 0)
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the run.");
            await Task.Delay(20);
        }
        Assert.Equal("alpha", await RemoteTextAsync(services, connection, "/a.txt"));

        ((INativeMenuItemExporterEventsImplBridge)items[2]).RaiseClicked();
        Assert.True(services.GetRequiredService<SyncScheduler>().AreAllPaused);
    }

    /// <summary>A free copy job, a second one beyond the free limit and a two-way one, as saved earlier under a license.</summary>
    private async Task<(ServiceProvider Services, SyncJob Free, SyncJob Second, SyncJob TwoWay)> StartWithThreeJobsAsync()
    {
        var catalog = new TestCatalog();
        var connection = (await moto.NewConnectionAsync(catalog)).ToString();
        var services = Host.Start(catalog);
        var created = DateTimeOffset.UtcNow.AddDays(-1);
        var free = new SyncJob { Name = "First", LocalPath = Host.NewFolder("a"), ConnectionId = connection, CreatedUtc = created };
        var second = new SyncJob { Name = "Second", LocalPath = Host.NewFolder("b"), ConnectionId = connection, CreatedUtc = created.AddHours(1) };
        var twoWay = new SyncJob { Name = "Two-way", LocalPath = Host.NewFolder("c"), ConnectionId = connection, Mode = SyncMode.TwoWay, CreatedUtc = created.AddHours(-1) };
        await services.GetRequiredService<ISyncJobRepository>().SaveAllAsync([free, second, twoWay], None);
        return (services, free, second, twoWay);
    }

    private static void WriteLocal(string root, string relative, string text, DateTime? modifiedUtc = null)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (modifiedUtc is { } modified) File.SetLastWriteTimeUtc(path, modified);
    }

    private static async Task<FileSystemEntry?> RemoteEntryAsync(IServiceProvider services, BucketConnectionId connection, string path)
    {
        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(connection, readOnly: true, None);
        return await fileSystem.GetEntryAsync(path, None);
    }

    private static async Task<string> RemoteTextAsync(IServiceProvider services, BucketConnectionId connection, string path)
    {
        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(connection, readOnly: true, None);
        var target = Path.Combine(Host.NewFolder("download"), "file");
        await fileSystem.DownloadFileAsync(path, target, null, None);
        return await File.ReadAllTextAsync(target, Encoding.UTF8);
    }
}
