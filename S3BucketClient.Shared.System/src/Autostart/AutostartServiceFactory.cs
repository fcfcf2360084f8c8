namespace S3BucketClient.Shared.System.Autostart;

public static class AutostartServiceFactory
{
    /// <summary>The autostart of this operating system: an XDG autostart entry on Linux; elsewhere every call fails with <see cref="PlatformNotSupportedException"/>.</summary>
    public static IAutostartService Create() =>
        OperatingSystem.IsLinux() ? new XdgAutostartService() : new UnsupportedAutostartService();

    private sealed class UnsupportedAutostartService : IAutostartService
    {
        public Task<bool> IsEnabledAsync() => Task.FromException<bool>(new PlatformNotSupportedException());

        public Task EnableAsync() => Task.FromException(new PlatformNotSupportedException());

        public Task DisableAsync() => Task.FromException(new PlatformNotSupportedException());
    }
}
