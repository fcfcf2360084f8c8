using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Modules.Sync.UI.Views;
using S3BucketClient.Shared.UI;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.Sync.Tests;

/// <summary>The job editor as the Browser's "sync this folder" opens it: the code-built form reaches its view model.</summary>
public sealed class SyncEditorTests(MotoServer moto) : IClassFixture<MotoServer>
{
    [AvaloniaFact]
    public async Task SyncThisFolder_OpensTheEditorFilledIn_AndSavesWhatIsTyped()
    {
        var catalog = new TestCatalog();
        var connection = await moto.NewConnectionAsync(catalog);
        var local = Host.NewFolder("local");
        File.WriteAllText(Path.Combine(local, "a.txt"), "a");
        File.WriteAllText(Path.Combine(local, "b.tmp"), "b");
        await using var services = Host.Start(catalog);
        var owner = new Window();
        owner.Show();
        services.GetRequiredService<MainWindowAccessor>().Current = owner;

        var closed = services.GetRequiredService<ISyncJobLauncher>().OpenEditorAsync(new SyncJobSeed(connection, "/docs"), CancellationToken.None);
        SyncJobEditorWindow? editor = null;
        await TestUi.WaitUntil(() => (editor = owner.OwnedWindows.OfType<SyncJobEditorWindow>().SingleOrDefault()) is not null);
        var form = editor!.ViewModel!;
        await TestUi.WaitUntil(() => form.SelectedConnection is not null);
        var boxes = editor.GetVisualDescendants().OfType<TextBox>().ToList();
        Assert.Contains(boxes, box => box.Text == "/docs");

        // An empty name and folder are refused, and the editor says so.
        await form.SaveCommand.Execute().ToTask();
        Assert.Contains(Strings.NameRequired, form.ErrorText);
        Assert.Contains(Strings.LocalFolderRequired, form.ErrorText);

        // What is typed into the form reaches the view model; excluded files are counted.
        boxes[0].Text = "Documents";
        boxes[1].Text = local;
        form.ExcludeText = "*.tmp";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Documents", local), (form.Name, form.LocalPath));
        await TestUi.WaitUntil(() => form.ExclusionCountText == string.Format(Strings.ExclusionCount, 1, 2));

        await form.SaveCommand.Execute().ToTask();
        await TestUi.WaitUntil(() => closed.IsCompleted);
        var job = Assert.Single(await services.GetRequiredService<SyncJobService>().GetAllAsync(CancellationToken.None));
        Assert.Equal((connection.ToString(), "/docs", local, "*.tmp"), (job.ConnectionId, job.RemotePath, job.LocalPath, Assert.Single(job.ExcludePatterns)));
    }
}
