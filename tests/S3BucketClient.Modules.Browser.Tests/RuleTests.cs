using System.Text;
using Avalonia.Headless.XUnit;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.Browser.Tests;

/// <summary>The filter the listing and the search share.</summary>
public sealed class EntryFilterTests
{
    private static EntryFacts File(string name, long size = 10, string? relative = null) =>
        new(name, relative ?? name, false, size, new DateTimeOffset(2024, 5, 10, 12, 0, 0, TimeSpan.Zero));

    [Fact]
    public void NamesMatchAsSubstringOrAnchoredPattern()
    {
        var contains = EntryFilter.CreateNameMatcher("rep");
        Assert.True(contains("Q1-Report.pdf"));
        var pattern = EntryFilter.CreateNameMatcher("*.pdf");
        Assert.True(pattern("a.PDF"));
        Assert.False(pattern("a.pdf.bak"));
    }

    [Fact]
    public void SizeAndDateBoundsApplyToFilesOnlyAndCountAsFileCriteria()
    {
        var filter = new EntryFilter(MinSize: 5, MaxSize: 20);
        Assert.True(filter.HasFileCriteria);
        Assert.False(new EntryFilter(Name: "x", Prefix: "a/").HasFileCriteria);
        Assert.True(new EntryFilter(ModifiedTo: new DateOnly(2024, 1, 1)).HasFileCriteria);

        var matches = filter.CreatePredicate(StringComparison.Ordinal);
        Assert.True(matches(File("a.txt", 10)));
        Assert.False(matches(File("big.txt", 21)));
        Assert.False(matches(new EntryFacts("dir", "dir", true, 0, default)));
        Assert.False(new EntryFilter(ModifiedFrom: new DateOnly(2024, 6, 1)).CreatePredicate(StringComparison.Ordinal)(File("old.txt")));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("1024", 1024L)]
    [InlineData("1.5 MB", 1572864L)]
    [InlineData("1,5m", 1572864L)]
    [InlineData("10k", 10240L)]
    public void ParsesSizes(string text, long? expected)
    {
        Assert.True(EntryFilter.TryParseSize(text, out var bytes));
        Assert.Equal(expected, bytes);
    }

    [Theory]
    [InlineData("kb")]
    [InlineData("-5")]
    [InlineData("9000000t")]
    public void RefusesWhatIsNotASize(string text) => Assert.False(EntryFilter.TryParseSize(text, out _));
}

/// <summary>How the preview decides what it is looking at.</summary>
public sealed class PreviewSourceTests
{
    private sealed class BytesSource(string name, byte[] data) : IPreviewSource
    {
        public string Name => name;
        public long Length => data.Length;

        public Task<int> ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken)
        {
            var count = (int)Math.Max(0, Math.Min(buffer.Length, data.Length - offset));
            data.AsMemory((int)offset, count).CopyTo(buffer);
            return Task.FromResult(count);
        }
    }

    private static Task<FilePreviewContent> Load(string name, byte[] data) =>
        FilePreviewLoader.LoadAsync(new BytesSource(name, data), CancellationToken.None);

    [Fact]
    public async Task ChoosesTheKindFromTheContent()
    {
        Assert.IsType<ImagePreviewContent>(await Load("x.bin", [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0]));
        Assert.IsType<PdfPreviewContent>(await Load("doc.txt", Encoding.ASCII.GetBytes("%PDF-1.4\n")));
        var text = Assert.IsType<TextPreviewContent>(await Load("notes.md", Encoding.UTF8.GetBytes("héllo")));
        Assert.Equal(FilePreviewKind.Text, text.Kind);
        var json = Assert.IsType<TextPreviewContent>(await Load("data", Encoding.UTF8.GetBytes("[1,2]")));
        Assert.Equal(FilePreviewKind.Json, json.Kind);
        Assert.Equal(Strings.PreviewUnsupportedType, Assert.IsType<UnsupportedPreviewContent>(await Load("a.txt", [65, 0, 66])).Reason);
        Assert.Equal(Strings.PreviewEmptyFile, Assert.IsType<UnsupportedPreviewContent>(await Load("e.txt", [])).Reason);
    }

    [Fact]
    public async Task BrokenJsonFileShowsAsTextWithANotice()
    {
        var content = Assert.IsType<TextPreviewContent>(await Load("bad.json", Encoding.UTF8.GetBytes("{\"a\":")));
        Assert.False(content.IsJson);
        Assert.StartsWith(Strings.PreviewInvalidJson[..20], content.Notice);
    }

    [Fact]
    public async Task LongTextIsCutAtTheCapWithANotice()
    {
        var data = Encoding.UTF8.GetBytes(new string('a', FilePreviewLoader.MaxTextBytes - 1) + "é");
        var content = Assert.IsType<TextPreviewContent>(await Load("long.txt", data));
        Assert.True(content.IsTruncated);
        Assert.Equal(FilePreviewLoader.MaxTextBytes - 1, content.Text.Length);
        Assert.NotNull(content.Notice);
    }

    [AvaloniaFact]
    public async Task OnePagePdfOpensThroughPdfium()
    {
        var path = Path.Combine(Host.NewFolder(), "one.pdf");
        await System.IO.File.WriteAllBytesAsync(path, OnePagePdf());
        using var preview = new FilePreviewViewModel(new LocalPreviewSource(path), path, true);
        await preview.LoadCommand.Execute().ToTask();
        Assert.Null(preview.ErrorText);
        Assert.Equal(FilePreviewKind.Pdf, preview.Kind);
        Assert.Equal(1, preview.PageCount);
    }

    /// <summary>A minimal valid PDF with one empty letter-size page, cross-reference offsets computed.</summary>
    private static byte[] OnePagePdf()
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
        };
        var text = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var index = 0; index < objects.Length; index++)
        {
            offsets.Add(text.Length);
            text.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }

        var xref = text.Length;
        text.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            text.Append($"{offset:D10} 00000 n \n");
        }

        text.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(text.ToString());
    }
}

/// <summary>Sharing one open file system among tabs and operations, and keeping link history.</summary>
public sealed class SharingRuleTests
{
    private sealed class CountingFileSystem
    {
        public int Opened;
        public int Disposed;
    }

    [Fact]
    public async Task LeasesShareOneOpenAndTheLastReleaseClosesIt()
    {
        var counts = new CountingFileSystem();
        var shared = new SharedFileSystem(_ =>
        {
            counts.Opened++;
            return Task.FromResult(new FakeFileSystem(() => counts.Disposed++) as IBucketFileSystem);
        });

        var first = await shared.AcquireAsync(CancellationToken.None);
        var second = await shared.AcquireAsync(CancellationToken.None);
        Assert.Same(first.FileSystem, second.FileSystem);
        await first.DisposeAsync();
        await first.DisposeAsync();
        Assert.Equal(0, counts.Disposed);
        await second.DisposeAsync();
        Assert.Equal((1, 1), (counts.Opened, counts.Disposed));

        // After the last release the next lease opens afresh.
        await (await shared.AcquireAsync(CancellationToken.None)).DisposeAsync();
        Assert.Equal(2, counts.Opened);
    }

    [Fact]
    public async Task AFailedOpenIsTriedAgainOnTheNextLease()
    {
        var attempts = 0;
        var shared = new SharedFileSystem(_ => ++attempts == 1
            ? Task.FromException<IBucketFileSystem>(new IOException("down"))
            : Task.FromResult<IBucketFileSystem>(new FakeFileSystem(() => { })));
        await Assert.ThrowsAsync<IOException>(() => shared.AcquireAsync(CancellationToken.None));
        await using var lease = await shared.AcquireAsync(CancellationToken.None);
        Assert.Equal(2, attempts);
    }

    [Fact]
    public async Task HistoryListsNewestFirstAndDropsExpiredLinks()
    {
        var clock = new ManualClock(new DateTimeOffset(2025, 1, 1, 12, 0, 0, TimeSpan.Zero));
        var file = Path.Combine(Host.NewFolder(), "share-links.json");
        var history = new ShareLinkHistory(file, clock);
        var now = clock.GetUtcNow();
        await history.AddAsync([Record("/old", now.AddHours(-2), now.AddHours(-1))], CancellationToken.None);
        await history.AddAsync([Record("/new", now, now.AddDays(1))], CancellationToken.None);

        var reopened = new ShareLinkHistory(file, clock);
        Assert.Equal(["/new", "/old"], (await reopened.GetAllAsync(CancellationToken.None)).Select(record => record.Path));
        await reopened.RemoveExpiredAsync(CancellationToken.None);
        Assert.Equal(["/new"], (await history.GetAllAsync(CancellationToken.None)).Select(record => record.Path));
    }

    [Fact]
    public void UnlicensedLinksAlwaysGetTheDefaultLifetime()
    {
        var file = new FileSystemEntry("/a.txt", "a.txt", false, 1, DateTimeOffset.UnixEpoch);
        var free = ShareLinkViewModel.ForDownload(null!, "c", [file], canCustomize: false, history: null);
        free.SelectedLifetime = free.LifetimeOptions.Last();
        free.CustomAmount = 3;
        Assert.Equal(ShareLinks.DefaultLifetime, free.ResolveLifetime());

        var pro = ShareLinkViewModel.ForDownload(null!, "c", [file], canCustomize: true, history: null);
        Assert.Equal(TimeSpan.FromDays(1), pro.ResolveLifetime());
        pro.SelectedLifetime = pro.LifetimeOptions.Last();
        pro.CustomAmount = 8;
        Assert.NotNull(ShareLinks.ValidateLifetime(pro.ResolveLifetime()!.Value));
        Assert.All(pro.LifetimeOptions.Where(option => option.Lifetime is not null),
            option => Assert.Null(ShareLinks.ValidateLifetime(option.Lifetime!.Value)));
    }

    private static ShareLinkRecord Record(string path, DateTimeOffset created, DateTimeOffset expires) =>
        new(Guid.NewGuid(), "c", path, ShareLinkKind.Download, created, expires, "http://127.0.0.1/x");

    private sealed class ManualClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}

/// <summary>The operations queue mirroring a sync run of the sync module.</summary>
public sealed class OperationsQueueTests
{
    private sealed class Run : ISyncRunHandle
    {
        public string JobName => "job";
        public string Source => "/local";
        public string Destination => "bucket:/";
        public long TotalBytes { get; set; } = 200;
        public long DoneBytes { get; set; }
        public int TotalFiles => 2;
        public int DoneFiles { get; set; }
        public string CurrentFile => "a.txt";
        public bool IsFinished { get; set; }
        public bool IsFailed { get; set; }
        public bool IsCancelled { get; set; }
        public string Message { get; set; } = null!;
        public bool CancelAsked;
        public event EventHandler? Changed;
        public void Cancel() => CancelAsked = true;
        public void Raise() => Changed?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Monitor(params ISyncRunHandle[] runs) : ISyncRunMonitor
    {
        public IReadOnlyList<ISyncRunHandle> ActiveRuns => runs;
        public event EventHandler<SyncRunStartedEventArgs>? RunStarted { add { } remove { } }
    }

    [AvaloniaFact]
    public async Task SyncRunsShowTheirProgressAndOutcome()
    {
        var done = new Run();
        var failed = new Run();
        var operations = new OperationsViewModel();
        operations.ObserveSyncRuns(new Monitor(done, failed));
        Assert.Equal(2, operations.Visible.Count);
        var doneRow = operations.Visible.Single(row => row.Number == 1);
        var failedRow = operations.Visible.Single(row => row.Number == 2);

        done.DoneBytes = 50;
        done.Raise();
        await TestUi.WaitUntil(() => doneRow.Percentage == 25, "the progress");
        Assert.True(doneRow.IsRunning);

        done.IsFinished = true;
        done.Raise();
        failed.IsFinished = failed.IsFailed = true;
        failed.Message = "refused";
        failed.Raise();
        await TestUi.WaitUntil(() => doneRow.IsSucceeded && failedRow.IsFailed, "the outcomes");
        Assert.Equal("refused", failedRow.Message);

        var running = new Run();
        operations.ObserveSyncRuns(new Monitor(running));
        await operations.Visible[0].CancelCommand.Execute().ToTask();
        Assert.True(running.CancelAsked);
    }
}
