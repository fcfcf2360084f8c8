using Avalonia.Threading;
using ReactiveUI;

namespace S3BucketClient.Tests.Shared;

/// <summary>Waiting on the headless UI thread, for the tests that drive views and view models.</summary>
internal static class TestUi
{
    /// <summary>Runs the UI thread's queue until <paramref name="condition"/> holds, or fails after 30 s.</summary>
    public static async Task WaitUntil(Func<bool> condition, string what = "condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}

/// <summary>The screen the host's shell provides: a router for the pages.</summary>
internal sealed class TestScreen : IScreen
{
    public RoutingState Router { get; } = new();
}
