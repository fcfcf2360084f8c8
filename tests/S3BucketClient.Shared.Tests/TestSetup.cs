using System.Runtime.CompilerServices;

namespace S3BucketClient.Shared.Tests;

internal static class TestSetup
{
    /// <summary>A temporary folder for the app's data (AppPaths caches it on first use) and for the XDG config home.</summary>
    public static string Root { get; } = Directory.CreateTempSubdirectory("s3bc-shared-tests-").FullName;

    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        Environment.SetEnvironmentVariable("S3BC_DATA_DIR", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }
}
