using System.Text;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using S3BucketClient.Modules.Browser.UI.Views;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.UI;
using S3BucketClient.Tests.Shared;
using Avalonia.Headless.XUnit;

namespace S3BucketClient.Modules.Browser.Tests;

/// <summary>The browser's jobs through BrowserModule's registrations, against a local S3 server.</summary>
public sealed class BrowserJobTests
{
    private sealed record Session(MotoServer Moto, ServiceProvider Services, BrowserViewModel Browser) : IAsyncDisposable
    {
        public LocalPaneViewModel Local => Browser.SelectedLocalTab!;
        public RemotePaneViewModel Remote => Browser.SelectedRemoteTab!;

        public async ValueTask DisposeAsync()
        {
            await Browser.ShutdownAsync();
            Services.Dispose();
            Moto.Dispose();
        }
    }

    /// <summary>A bucket with a few objects, and the browser opened on it as the program opens it.</summary>
    private static async Task<Session> OpenAsync(Func<string, string?>? prompt = null, bool versioned = false)
    {
        var moto = new MotoServer();
        await moto.CreateBucketAsync("data");
        if (versioned)
        {
            await moto.EnableVersioningAsync("data");
        }
        await moto.PutAsync("data", "docs/readme.txt", "read me");
        await moto.PutAsync("data", "docs/report.json", "{\"a\":1}");
        await moto.PutAsync("data", "top.txt", "top level");
        var catalog = new TestCatalog();
        catalog.Add(moto.Endpoint("data"));
        var services = Host.Start(catalog, prompt);
        var browser = services.GetRequiredService<BrowserViewModel>();
        await Host.Run(browser.LoadConnectionsCommand);
        var session = new Session(moto, services, browser);
        await TestUi.WaitUntil(() => browser.SelectedRemoteTab is { IsReady: true, IsBusy: false, Entries.Count: > 0 }, "the bucket listing");
        return session;
    }

    private static string[] Names(FilePaneViewModel pane) => pane.Entries.Select(entry => entry.Name).ToArray();

    private static void Select(FilePaneViewModel pane, string name)
    {
        pane.Selection.Clear();
        pane.Selection.Select(pane.Entries.IndexOf(pane.Entries.Single(entry => entry.Name == name)));
    }

    private static Task AllOperationsDone(BrowserViewModel browser, int count) =>
        TestUi.WaitUntil(() => browser.Operations.Visible.Count == count && browser.Operations.Visible.All(operation => operation.IsFinished), "the operations");

    [AvaloniaFact]
    public async Task BrowsesBucketFoldersInTheTwoPaneView()
    {
        await using var session = await OpenAsync();
        Assert.Equal(["docs", "top.txt"], Names(session.Remote));
        Assert.Equal(LocalPaneViewModel.DefaultPath, session.Local.CurrentPath);

        await session.Remote.NavigateAsync("/docs");
        Assert.Equal(["readme.txt", "report.json"], Names(session.Remote));
        Assert.Equal(["local s3", "docs"], session.Remote.Breadcrumbs.Select(crumb => crumb.Name).TakeLast(2));

        // The view the module registers shows both panes with their listings.
        var view = Assert.IsType<BrowserView>(session.Services.GetRequiredService<IViewFor<BrowserViewModel>>());
        view.ViewModel = session.Browser;
        view.DataContext = session.Browser;
        var window = new Window { Content = view, Width = 1200, Height = 800 };
        window.Show();
        await TestUi.WaitUntil(() => view.GetVisualDescendants().OfType<FilePaneView>().Count() == 2, "both panes");
        var remoteList = view.GetVisualDescendants().OfType<FilePaneView>()
            .Single(pane => pane.DataContext is RemotePaneViewModel).FindControl<ListBox>("FileList")!;
        Assert.Equal(2, remoteList.ItemCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task BrowsesFoldersOfAnSftpServer()
    {
        var served = Host.NewFolder();
        Directory.CreateDirectory(Path.Combine(served, "projects"));
        await File.WriteAllTextAsync(Path.Combine(served, "projects", "plan.txt"), "plan");
        using var server = new SftpServer(served);
        var catalog = new TestCatalog();
        catalog.Add(server.Endpoint());
        await using var services = Host.Start(catalog);
        var browser = services.GetRequiredService<BrowserViewModel>();
        await Host.Run(browser.LoadConnectionsCommand);
        var remote = browser.SelectedRemoteTab!;
        await TestUi.WaitUntil(() => remote is { IsReady: true, IsBusy: false } && remote.Entries.Count > 0, "the server listing");

        Assert.Equal(["projects"], Names(remote));
        await remote.NavigateAsync("/projects");
        Assert.Equal(["plan.txt"], Names(remote));
        Assert.Equal(Strings.MenuCopyAddress, remote.CopyUriLabel);
        await browser.ShutdownAsync();
    }

    [AvaloniaFact]
    public async Task UploadsDownloadsAndCopiesThroughTheOperationsQueue()
    {
        await using var session = await OpenAsync();
        var source = Host.NewFolder();
        await File.WriteAllTextAsync(Path.Combine(source, "upload.txt"), "uploaded bytes");
        await session.Local.NavigateAsync(source);
        var local = session.Local.Entries.Single();

        // Dragging a local row onto the remote pane uploads it into the remote folder.
        var upload = new PaneDropRequest(session.Remote, null!, new PaneDragPayload(session.Local, [local.Entry]), []);
        Assert.NotNull(session.Browser.DescribeDrop(upload));
        await session.Browser.DropAsync(upload);
        await AllOperationsDone(session.Browser, 1);
        await TestUi.WaitUntil(() => Names(session.Remote).Contains("upload.txt"), "the uploaded file");

        // Dragging the remote row onto a local folder downloads it.
        var target = Host.NewFolder();
        var remote = session.Remote.Entries.Single(entry => entry.Name == "upload.txt");
        await session.Browser.DropAsync(new PaneDropRequest(session.Local, target, new PaneDragPayload(session.Remote, [remote.Entry]), []));
        await AllOperationsDone(session.Browser, 2);
        Assert.Equal("uploaded bytes", await File.ReadAllTextAsync(Path.Combine(target, "upload.txt")));

        // Files dropped from the desktop onto a local pane are copied.
        var copyTarget = Host.NewFolder();
        await session.Browser.DropAsync(new PaneDropRequest(session.Local, copyTarget, null, [Path.Combine(source, "upload.txt")]));
        await AllOperationsDone(session.Browser, 3);
        Assert.Equal("uploaded bytes", await File.ReadAllTextAsync(Path.Combine(copyTarget, "upload.txt")));
        Assert.All(session.Browser.Operations.Visible, operation => Assert.True(operation.IsSucceeded, operation.Message));
        Assert.Null(session.Browser.GetExitWarning());
    }

    [AvaloniaFact]
    public async Task CreatesRenamesAndDeletesRemoteEntries()
    {
        var answers = new Queue<string>(["made", "renamed.txt"]);
        await using var session = await OpenAsync(_ => answers.Dequeue());
        var remote = session.Remote;

        await Host.Run(remote.NewFolderCommand);
        Assert.Contains("made", Names(remote));

        Select(remote, "top.txt");
        await Host.Run(remote.RenameCommand);
        Assert.Contains("renamed.txt", Names(remote));
        Assert.DoesNotContain("top.txt", Names(remote));

        Select(remote, "renamed.txt");
        await Host.Run(remote.DeleteCommand);
        await AllOperationsDone(session.Browser, 1);
        await TestUi.WaitUntil(() => !Names(remote).Contains("renamed.txt"), "the deleted file to go");
    }

    [AvaloniaFact]
    public async Task ShowDeletedFromThePaneMenuListsAFileDeletedInAVersionedBucket()
    {
        await using var session = await OpenAsync(versioned: true);
        var remote = session.Remote;
        Select(remote, "top.txt");
        await Host.Run(remote.DeleteCommand);
        await AllOperationsDone(session.Browser, 1);
        await TestUi.WaitUntil(() => !Names(remote).Contains("top.txt"), "the deleted file to go");

        // The pane's own menu; ticking its item sets the item's current value, as a click does.
        var pane = new FilePaneView { DataContext = remote };
        var window = new Window { Content = pane };
        window.Show();
        var list = pane.FindControl<ListBox>("FileList")!;
        list.ContextMenu!.Open(list);
        var showDeleted = list.ContextMenu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, Strings.MenuShowDeleted));
        showDeleted.SetCurrentValue(MenuItem.IsCheckedProperty, true);
        list.ContextMenu.Close();

        await TestUi.WaitUntil(() => remote.Entries.Any(entry => entry is { IsDeleted: true, Name: "top.txt" }), "the deleted row");
        Assert.Equal("top level".Length, remote.Entries.Single(entry => entry.IsDeleted).Entry.Size);
        Select(remote, "top.txt");
        await TestUi.WaitUntil(() => ((System.Windows.Input.ICommand)remote.RestoreDeletedCommand).CanExecute(null), "Restore deleted to be reachable");
        window.Close();
    }

    [AvaloniaFact]
    public async Task AClashingOrEmptyFolderNameIsRefusedLocally()
    {
        string? answer = "taken";
        await using var session = await OpenAsync(_ => answer);
        var folder = Host.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "taken"));
        await session.Local.NavigateAsync(folder);

        await Host.Run(session.Local.NewFolderCommand);
        Assert.Equal(string.Format(Strings.AlreadyExistsHere, "taken"), session.Local.ErrorText);

        answer = "  ";
        await Host.Run(session.Local.NewFolderCommand);
        Assert.Equal(["taken"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
    }

    [AvaloniaFact]
    public async Task FiltersTheFolderAndSearchesSubfolders()
    {
        await using var session = await OpenAsync();
        var remote = session.Remote;

        remote.FilterText = "*.txt";
        Assert.Equal(["top.txt"], Names(remote));
        remote.FilterText = "";

        remote.PrefixText = "docs/";
        await Host.Run(remote.SearchCommand);
        Assert.True(remote.IsSearchResults);
        Assert.Equal(["docs/readme.txt", "docs/report.json"], remote.Entries.Select(entry => entry.RelativePath));

        remote.MinSizeText = "1k";
        Assert.Empty(remote.Entries);
        Assert.Equal(Strings.EmptySearchFiltered, remote.EmptyText);
    }

    [AvaloniaFact]
    public async Task PreviewsTextAndJsonFromTheBucket()
    {
        await using var session = await OpenAsync();
        var remote = session.Remote;
        await remote.NavigateAsync("/docs");
        FilePreviewViewModel? shown = null;
        remote.ShowPreview.RegisterHandler(async context =>
        {
            shown = context.Input;
            await context.Input.LoadCommand.Execute().ToTask();
            context.SetOutput(RxVoid.Default);
        });

        Select(remote, "report.json");
        await Host.Run(remote.PreviewCommand);
        Assert.NotNull(shown);
        Assert.Equal(FilePreviewKind.Json, shown.Kind);
        Assert.Contains("\"a\": 1", shown.Text);
    }

    [AvaloniaFact]
    public async Task QuickShareLinkDownloadsTheObjectWithoutALicense()
    {
        await using var session = await OpenAsync();
        var remote = session.Remote;
        string? copied = null;
        remote.CopyToClipboard.RegisterHandler(context =>
        {
            copied = context.Input;
            context.SetOutput(RxVoid.Default);
        });

        Select(remote, "top.txt");
        await Host.Run(remote.CopyShareLinkCommand!);
        Assert.NotNull(copied);
        using var http = new HttpClient();
        Assert.Equal("top level", await http.GetStringAsync(copied));
        // Unlicensed, the quick link is not kept in the history.
        Assert.False(File.Exists(S3BucketClient.Shared.Persistence.AppPaths.ShareLinkHistoryFilePath)
            && (await session.Services.GetRequiredService<ShareLinkHistory>().GetAllAsync(CancellationToken.None)).Any(record => record.Path == "/top.txt" && record.Url == copied));
    }

    [AvaloniaFact]
    public async Task ShareDialogLinkIsKeptInTheHistory()
    {
        await using var session = await OpenAsync();
        var remote = session.Remote;
        ShareLinkViewModel? dialog = null;
        remote.ShowShareLink.RegisterHandler(async context =>
        {
            dialog = context.Input;
            // The share window puts the created links on the clipboard.
            dialog.CopyToClipboard.RegisterHandler(copy => copy.SetOutput(RxVoid.Default));
            await context.Input.GenerateCommand.Execute().ToTask();
            context.SetOutput(RxVoid.Default);
        });

        Select(remote, "top.txt");
        await Host.Run(remote.ShareLinkCommand!);
        var link = Assert.Single(dialog!.Links);
        using var http = new HttpClient();
        Assert.Equal("top level", await http.GetStringAsync(link.Url));

        // A new history over the same file, as after a restart, still holds the link.
        var history = new ShareLinkHistory(S3BucketClient.Shared.Persistence.AppPaths.ShareLinkHistoryFilePath, TimeProvider.System);
        Assert.Contains(await history.GetAllAsync(CancellationToken.None), record => record.Url == link.Url && record.Path == "/top.txt");
    }

    [AvaloniaFact]
    public async Task GatedActionsAreRefusedWithTheirReasonWhenUnlicensed()
    {
        await using var session = await OpenAsync();
        var remote = session.Remote;

        await Host.Run(remote.PointInTimeCommand!);
        Assert.Equal(string.Format(Strings.PointInTimeLicense, LicenseFeatures.ActivationHint), remote.ErrorText);

        await remote.NavigateAsync("/docs");
        remote.Selection.SelectAll();
        await Host.Run(remote.CopyShareLinkCommand!);
        Assert.Equal(string.Format(Strings.SeveralLinksLicense, LicenseFeatures.ActivationHint), remote.ErrorText);
    }

    [AvaloniaFact]
    public async Task WarnsOnExitWhileATransferRuns()
    {
        await using var session = await OpenAsync();
        var release = new TaskCompletionSource();
        session.Browser.Operations.Enqueue(OperationKind.Upload, "a", "b", _ => Task.FromResult(1L),
            async (_, _) => await release.Task);
        await TestUi.WaitUntil(() => session.Browser.Operations.HasRunning, "the transfer");

        var participant = session.Services.GetRequiredService<IShutdownParticipant>();
        Assert.Same(session.Browser, participant);
        Assert.Equal(Strings.TransfersRunningWarning, participant.GetExitWarning());
        release.SetResult();
        await AllOperationsDone(session.Browser, 1);
        Assert.Null(participant.GetExitWarning());
    }
}
