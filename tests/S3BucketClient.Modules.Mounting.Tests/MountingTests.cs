using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Evnolix.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Adapters.Fuse;
using S3BucketClient.Adapters.WebDav;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Mounting.Application.DTO;
using S3BucketClient.Modules.Mounting.Application.Interactors;
using S3BucketClient.Modules.Mounting.Application.Services;
using S3BucketClient.Modules.Mounting.Contracts;
using S3BucketClient.Modules.Mounting.Domain.Entities;
using S3BucketClient.Modules.Mounting.Domain.Repositories;
using S3BucketClient.Modules.Mounting.UI.Tray;
using S3BucketClient.Modules.Mounting.UI.ViewModels;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.Mounting.Tests;

public sealed class MountingTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Unlicensed, the Mounts page still lists the adapters with their availability and the saved
    /// auto-mount; a mount is refused with the activation hint, and the auto-mount that failed for
    /// the licence is tried once, not on the retry schedule.
    /// </summary>
    [AvaloniaFact]
    public async Task UnlicensedMountsPageListsAdaptersAndRefusesMounts()
    {
        var catalog = new TestCatalog();
        var id = catalog.Add(new BucketEndpoint("Photos", StorageProvider.S3Compatible, "http://127.0.0.1:1", "us-east-1", "photos", ""));
        var logs = new CapturingLoggerProvider();
        await using var services = Harness.Build(catalog, logs);
        var mountPoint = TestSetup.NewDirectory();
        await services.GetRequiredService<IAutoMountRepository>().SaveAllAsync(
            [new AutoMount { ConnectionId = id.ToString(), MountPoint = mountPoint, AdapterName = "fuse" }], None);

        var viewModel = services.GetRequiredService<MountsViewModel>();
        var view = services.GetRequiredService<IViewFor<MountsViewModel>>();
        view.ViewModel = viewModel;
        var window = new Window { Content = view };
        window.Show();
        await TestUi.WaitUntil(() => viewModel.AllAdapters.Count == 5 && viewModel.AutoMounts.Count == 1);

        Assert.Equal(["fuse", "webdav", "winfsp", "fuse-t", "macfuse"], viewModel.AllAdapters.Select(adapter => adapter.Name));
        Assert.All(viewModel.AllAdapters.Where(adapter => adapter.Name is "winfsp" or "fuse-t" or "macfuse"), adapter => Assert.False(adapter.IsAvailable));
        Assert.Contains("Windows", viewModel.AllAdapters.Single(adapter => adapter.Name == "winfsp").StatusDisplay);
        Assert.True(viewModel.AllAdapters.Single(adapter => adapter.Name == "webdav").IsAvailable);
        Assert.Equal("Photos", viewModel.AutoMounts[0].ConnectionName);
        Assert.False(viewModel.IsMountingLicensed);
        Assert.Contains(LicenseFeatures.ActivationHint, viewModel.LicenseNotice);

        var refused = await Assert.ThrowsAsync<LicenseLimitReachedException>(() =>
            services.GetRequiredService<ActiveMountsService>().MountAsync(id.ToString(), mountPoint, "webdav", false));
        Assert.Contains(LicenseFeatures.ActivationHint, refused.Message);
        Assert.Empty(services.GetRequiredService<ActiveMountsService>().Mounts);

        // The first retry would wait 5 s: a licence failure must end the start-up run at once.
        var watch = Stopwatch.StartNew();
        await services.GetRequiredService<IStartupParticipant>().StartAsync(None);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
        Assert.Single(logs.Entries, entry => entry.Category.EndsWith(nameof(AutoMountService)) && entry.Message.Contains("automatically failed"));
        var state = Assert.Single(services.GetRequiredService<AutoMountService>().States);
        Assert.Equal(AutoMountStatus.Failed, state.Status);
        Assert.Contains(LicenseFeatures.ActivationHint, state.Error);
        await TestUi.WaitUntil(() => viewModel.AutoMounts is [{ IsFailed: true }]);

        var tray = services.GetRequiredService<ITrayContributor>();
        Assert.Equal("No bucket mounted. · Automount — 1 failed.", tray.Status);
        Assert.Contains(tray.BuildMenuItems(), item => item is NativeMenuItem { Header: var header } && header!.Contains("couldn't be mounted"));
        window.Close();
    }

    /// <summary>
    /// A saved auto-mount is written to auto-mounts.json in the schema the file names, read back on
    /// the next start, and removing it rewrites the file without it.
    /// </summary>
    [Fact]
    public async Task SavedAutoMountsPersistAndCanBeRemoved()
    {
        var catalog = new TestCatalog();
        var id = catalog.Add(new BucketEndpoint("Backups", StorageProvider.S3Compatible, "http://127.0.0.1:1", "us-east-1", "backups", ""));
        var kept = new AutoMount { ConnectionId = id.ToString(), MountPoint = "/mnt/backups", AdapterName = null, IsReadOnly = true };
        var dropped = new AutoMount { ConnectionId = "gone", MountPoint = "/mnt/old", AdapterName = "fuse" };
        await using (var first = Harness.Build(catalog))
            await first.GetRequiredService<IAutoMountRepository>().SaveAllAsync([kept, dropped], None);

        var json = await File.ReadAllTextAsync(AppPaths.AutoMountsFilePath);
        Assert.Contains("\"schemaVersion\": 1", json);
        Assert.Contains("\"autoMounts\"", json);

        await using var services = Harness.Build(catalog);
        var autoMounts = services.GetRequiredService<AutoMountService>();
        await autoMounts.RefreshAsync();
        Assert.Equal([("Backups", "/mnt/backups", true, AutoMountStatus.Waiting), ("Deleted connection", "/mnt/old", false, AutoMountStatus.Waiting)],
            autoMounts.States.Select(state => (state.ConnectionName, state.Entry.MountPoint, state.Entry.IsReadOnly, state.Status)));

        await autoMounts.RemoveAsync(dropped.Id);
        var reloaded = await services.GetRequiredService<IAutoMountRepository>().GetAllAsync(None);
        var entry = Assert.Single(reloaded);
        Assert.Equal((kept.Id, kept.ConnectionId, kept.MountPoint, (string?)null, true), (entry.Id, entry.ConnectionId, entry.MountPoint, entry.AdapterName, entry.IsReadOnly));
    }

    /// <summary>
    /// "Auto" takes the available adapter with the lowest priority (FUSE on Linux, else WebDAV);
    /// a named adapter that is unavailable or unknown is refused with why; the suggested mount
    /// point and the Open action's target follow their rules.
    /// </summary>
    [Fact]
    public async Task AdapterChoiceAndMountPointRules()
    {
        await using var services = Harness.Build(new TestCatalog());
        var interactor = services.GetRequiredService<MountInteractor>();
        var fuse = services.GetServices<IMountAdapter>().OfType<FuseMountAdapter>().Single();

        var expected = fuse.CheckAvailability().IsAvailable ? "fuse" : "webdav";
        Assert.Equal(expected, interactor.SelectAdapter("").Name);
        Assert.Equal(expected, interactor.SelectAdapter("auto").Name);
        Assert.Equal("webdav", interactor.SelectAdapter("WebDAV").Name);
        Assert.Contains("only available on Windows", Assert.Throws<InvalidOperationException>(() => interactor.SelectAdapter("winfsp")).Message);
        var unknown = Assert.Throws<InvalidOperationException>(() => interactor.SelectAdapter("dokan")).Message;
        Assert.Contains("dokan", unknown);
        Assert.Contains("webdav", unknown);

        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "S3", "my-bucket-a-b"), fuse.SuggestMountPoint("my bucket a/b"));

        var webDav = services.GetServices<IMountAdapter>().OfType<WebDavMountAdapter>().Single();
        Assert.StartsWith("http://127.0.0.1:", webDav.SuggestMountPoint("x"));
        await Assert.ThrowsAsync<ArgumentException>(() => webDav.MountAsync(new FakeFileSystem(() => { }), new MountRequest("http://example.com:8080/", "x"), None));

        Assert.Equal("http://127.0.0.1:8080/", MountsViewModel.ToUri("http://127.0.0.1:8080/")!.ToString());
        Assert.Equal("file:///mnt/photos", MountsViewModel.ToUri("/mnt/photos")!.ToString());
    }

    /// <summary>
    /// The FUSE adapter mounts a bucket opened by FileSystemModule; ls, write, read, mkdir, mv and
    /// rm through the mount point show in the bucket; unmounting releases the folder; an outside
    /// fusermount3 -u ends a mount's session.
    /// </summary>
    [Fact]
    public async Task FuseAdapterServesBucketAtMountPoint()
    {
        using var moto = new MotoServer();
        await moto.CreateBucketAsync("fuse-data");
        var catalog = new TestCatalog();
        var id = catalog.Add(moto.Endpoint("fuse-data"));
        await using var services = Harness.Build(catalog);
        var adapter = services.GetServices<IMountAdapter>().OfType<FuseMountAdapter>().Single();
        Assert.SkipUnless(File.Exists("/dev/fuse"), "/dev/fuse is missing here.");

        var factory = services.GetRequiredService<IBucketFileSystemFactory>();
        await using var fileSystem = await factory.OpenAsync(id, readOnly: false, None);
        await WriteAsync(fileSystem, "/hello.txt", "hello from the bucket");
        var mountPoint = TestSetup.NewDirectory();
        IMountSession? session = null;
        try
        {
            session = await adapter.MountAsync(fileSystem, new MountRequest(mountPoint, "fuse-data"), None);
            Assert.Equal(mountPoint, session.Location);

            Assert.Equal(["hello.txt"], Directory.EnumerateFileSystemEntries(mountPoint).Select(Path.GetFileName));
            Assert.Equal("hello from the bucket", await File.ReadAllTextAsync(Path.Combine(mountPoint, "hello.txt")));
            Directory.CreateDirectory(Path.Combine(mountPoint, "docs"));
            await File.WriteAllTextAsync(Path.Combine(mountPoint, "docs", "note.txt"), "written through FUSE");
            File.Move(Path.Combine(mountPoint, "docs", "note.txt"), Path.Combine(mountPoint, "docs", "moved.txt"));
            File.Delete(Path.Combine(mountPoint, "hello.txt"));

            Assert.Equal("written through FUSE", await ReadAsync(fileSystem, "/docs/moved.txt"));
            Assert.Equal(["docs"], (await fileSystem.ListDirectoryAsync("/", None)).Select(entry => entry.Name));
            Assert.Equal(["moved.txt"], (await fileSystem.ListDirectoryAsync("/docs", None)).Select(entry => entry.Name));

            await session.UnmountAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.DoesNotContain(mountPoint, await File.ReadAllTextAsync("/proc/mounts"));
            Assert.Empty(Directory.EnumerateFileSystemEntries(mountPoint));

            // Mounted again, then ended from outside: the session completes on its own.
            session = await adapter.MountAsync(fileSystem, new MountRequest(mountPoint, "fuse-data"), None);
            Assert.True(Directory.Exists(Path.Combine(mountPoint, "docs")));
            Assert.Equal(0, RunFuserMount("-u", mountPoint));
            await session.Completion.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            if (session is not null)
                await session.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20));
            RunFuserMount("-u", "-z", mountPoint);
        }
    }

    /// <summary>
    /// The WebDAV adapter serves a bucket opened by FileSystemModule on a loopback port: the
    /// methods a file manager uses work over HttpClient and show in the bucket; unmounting stops it.
    /// </summary>
    [Fact]
    public async Task WebDavAdapterServesBucketOnLoopback()
    {
        using var moto = new MotoServer();
        await moto.CreateBucketAsync("dav-data");
        var catalog = new TestCatalog();
        var id = catalog.Add(moto.Endpoint("dav-data"));
        await using var services = Harness.Build(catalog);
        var adapter = services.GetServices<IMountAdapter>().OfType<WebDavMountAdapter>().Single();
        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(id, readOnly: false, None);

        var session = await adapter.MountAsync(fileSystem, new MountRequest("", "dav-data"), None);
        try
        {
            Assert.StartsWith("http://127.0.0.1:", session.Location);
            using var http = new HttpClient { BaseAddress = new Uri(session.Location) };

            using (var options = await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "")))
                Assert.Contains("1", options.Headers.GetValues("DAV"));

            Assert.Equal(HttpStatusCode.Created, (await http.SendAsync(new HttpRequestMessage(new HttpMethod("MKCOL"), "my docs/"))).StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.SendAsync(new HttpRequestMessage(new HttpMethod("MKCOL"), "my docs/"))).StatusCode);
            Assert.Equal(HttpStatusCode.Created, (await http.PutAsync("my%20docs/a.txt", new StringContent("0123456789abcdef"))).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await http.PutAsync("missing/a.txt", new StringContent("x"))).StatusCode);

            var propfind = new HttpRequestMessage(new HttpMethod("PROPFIND"), "my%20docs/");
            propfind.Headers.Add("Depth", "1");
            using (var listing = await http.SendAsync(propfind))
            {
                Assert.Equal(207, (int)listing.StatusCode);
                var xml = await listing.Content.ReadAsStringAsync();
                Assert.Contains("<D:href>/my%20docs/</D:href>", xml);
                Assert.Contains("<D:href>/my%20docs/a.txt</D:href>", xml);
                Assert.Contains("<D:getcontentlength>16</D:getcontentlength>", xml);
                Assert.Contains("<D:collection", xml);
            }

            var range = new HttpRequestMessage(HttpMethod.Get, "my%20docs/a.txt");
            range.Headers.Range = new RangeHeaderValue(4, 9);
            using (var partial = await http.SendAsync(range))
            {
                Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
                Assert.Equal("456789", await partial.Content.ReadAsStringAsync());
                Assert.Equal("bytes 4-9/16", partial.Content.Headers.ContentRange!.ToString());
            }

            var suffix = new HttpRequestMessage(HttpMethod.Get, "my%20docs/a.txt");
            suffix.Headers.Add("Range", "bytes=-3");
            Assert.Equal("def", await (await http.SendAsync(suffix)).Content.ReadAsStringAsync());
            var beyond = new HttpRequestMessage(HttpMethod.Get, "my%20docs/a.txt");
            beyond.Headers.Add("Range", "bytes=16-");
            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await http.SendAsync(beyond)).StatusCode);

            var move = new HttpRequestMessage(new HttpMethod("MOVE"), "my%20docs/a.txt");
            move.Headers.Add("Destination", new Uri(http.BaseAddress, "b.txt").ToString());
            Assert.Equal(HttpStatusCode.Created, (await http.SendAsync(move)).StatusCode);
            Assert.Equal("0123456789abcdef", await ReadAsync(fileSystem, "/b.txt"));
            Assert.Empty(await fileSystem.ListDirectoryAsync("/my docs", None));

            var noReplace = new HttpRequestMessage(new HttpMethod("MOVE"), "b.txt");
            noReplace.Headers.Add("Destination", "/my%20docs/");
            noReplace.Headers.Add("Overwrite", "F");
            Assert.Equal(HttpStatusCode.PreconditionFailed, (await http.SendAsync(noReplace)).StatusCode);

            Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync("my%20docs/")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync("b.txt")).StatusCode);
            Assert.Empty(await fileSystem.ListDirectoryAsync("/", None));
            Assert.Equal(HttpStatusCode.NotFound, (await http.SendAsync(new HttpRequestMessage(new HttpMethod("PROPFIND"), "b.txt"))).StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.SendAsync(new HttpRequestMessage(new HttpMethod("LOCK"), "b.txt"))).StatusCode);
        }
        finally
        {
            await session.UnmountAsync().WaitAsync(TimeSpan.FromSeconds(20));
        }

        Assert.True(session.Completion.IsCompleted);
        using var after = new HttpClient();
        await Assert.ThrowsAsync<HttpRequestException>(() => after.GetAsync(session.Location));
    }

    private static int RunFuserMount(params string[] arguments)
    {
        var info = new ProcessStartInfo("fusermount3") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    private static async Task WriteAsync(IBucketFileSystem fileSystem, string path, string text)
    {
        var handle = await fileSystem.OpenFileAsync(path, FileOpenOptions.Overwrite, None);
        await fileSystem.WriteAsync(handle, 0, Encoding.UTF8.GetBytes(text), None);
        await fileSystem.CloseAsync(handle, None);
    }

    private static async Task<string> ReadAsync(IBucketFileSystem fileSystem, string path)
    {
        var entry = await fileSystem.GetEntryAsync(path, None) ?? throw FileSystemException.NotFound(path);
        var buffer = new byte[entry.Size];
        await fileSystem.ReadRangeAsync(path, 0, buffer, None);
        return Encoding.UTF8.GetString(buffer);
    }
}
