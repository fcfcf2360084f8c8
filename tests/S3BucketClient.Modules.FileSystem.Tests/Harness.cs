using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.FileSystem.Tests;

internal static class TestSetup
{
    /// <summary>Points the app's data folder at a temporary folder before anything reads it.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var data = Path.Combine(Path.GetTempPath(), "s3bc-fs-tests", "data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("S3BC_DATA_DIR", data);
    }
}

/// <summary>Answers the trust question the way a user at the dialog would, and counts the questions.</summary>
internal sealed class AnsweringTrustPrompt(bool trust) : IServerTrustPrompt
{
    public int Asked { get; private set; }

    public Task<bool> ConfirmAsync(ServerIdentity identity, CancellationToken cancellationToken)
    {
        Asked++;
        return Task.FromResult(trust);
    }
}

/// <summary>Types the queued passwords one after the other, as a user at the password dialog would.</summary>
internal sealed class QueuedPasswordPrompt(params string[] passwords) : IEncryptionPasswordPrompt
{
    private readonly Queue<string> _passwords = new(passwords);

    public List<EncryptionPasswordRequest> Requests { get; } = [];

    public Task<EncryptionPasswords?> AskAsync(EncryptionPasswordRequest request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(_passwords.TryDequeue(out var password) ? new EncryptionPasswords(password, "") : null);
    }
}

internal static class Harness
{
    public static ServiceProvider Build(TestCatalog catalog, Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IBucketConnectionCatalog>(catalog);
        services.AddSingleton(new Application.FileSystemOptions { CacheDirectory = LocalServer.NewDirectory() });
        configure?.Invoke(services);
        new FileSystemModule().RegisterServices(services);
        return services.BuildServiceProvider();
    }

    public static async Task WriteAllAsync(IBucketFileSystem fileSystem, string path, string text)
    {
        var handle = await fileSystem.OpenFileAsync(path, FileOpenOptions.Overwrite, CancellationToken.None);
        var data = Encoding.UTF8.GetBytes(text);
        await fileSystem.WriteAsync(handle, 0, data, CancellationToken.None);
        await fileSystem.CloseAsync(handle, CancellationToken.None);
    }

    public static async Task<string> ReadAllAsync(IBucketFileSystem fileSystem, string path)
    {
        var handle = await fileSystem.OpenFileAsync(path, FileOpenOptions.ReadExisting, CancellationToken.None);
        try
        {
            var buffer = new byte[1 << 20];
            var total = 0;
            int read;
            while ((read = await fileSystem.ReadAsync(handle, total, buffer.AsMemory(total), CancellationToken.None)) > 0)
                total += read;
            return Encoding.UTF8.GetString(buffer, 0, total);
        }
        finally
        {
            await fileSystem.CloseAsync(handle, CancellationToken.None);
        }
    }

    /// <summary>The file operations every kind of connection must carry: folder, write, read back, rename, list, delete.</summary>
    public static async Task ExerciseAsync(IBucketFileSystem fileSystem)
    {
        var ct = CancellationToken.None;
        await fileSystem.CreateDirectoryAsync("/docs", ct);
        await WriteAllAsync(fileSystem, "/docs/note.txt", "hello from the file system");
        Assert.Equal("hello from the file system", await ReadAllAsync(fileSystem, "/docs/note.txt"));

        await fileSystem.MoveAsync("/docs/note.txt", "/docs/renamed.txt", false, ct);
        var listing = await fileSystem.ListDirectoryAsync("/docs", ct);
        var entry = Assert.Single(listing);
        Assert.Equal("renamed.txt", entry.Name);
        Assert.Equal(26, entry.Size);

        await fileSystem.DeleteFileAsync("/docs/renamed.txt", ct);
        Assert.Empty(await fileSystem.ListDirectoryAsync("/docs", ct));
        await fileSystem.DeleteDirectoryAsync("/docs", ct);
        Assert.DoesNotContain(await fileSystem.ListDirectoryAsync("/", ct), item => item.Name == "docs");
    }
}
