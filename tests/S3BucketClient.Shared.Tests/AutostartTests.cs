using S3BucketClient.Shared.System.Autostart;

namespace S3BucketClient.Shared.Tests;

public sealed class AutostartTests
{
    [Fact]
    public async Task Enabling_writes_the_xdg_entry_and_disabling_removes_it()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "The XDG autostart entry is Linux's.");
        var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "S3BucketClient.desktop");
        var autostart = AutostartServiceFactory.Create();

        await autostart.EnableAsync();

        Assert.True(await autostart.IsEnabledAsync());
        var exec = Assert.Single(File.ReadAllLines(entry), line => line.StartsWith("Exec="));
        Assert.EndsWith(" " + AutostartArguments.StartInTray, exec);

        await autostart.DisableAsync();

        Assert.False(File.Exists(entry));
        Assert.False(await autostart.IsEnabledAsync());
    }
}
