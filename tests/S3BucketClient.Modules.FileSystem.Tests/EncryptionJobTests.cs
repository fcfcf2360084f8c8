using Evnolix.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.Encryption;
using S3BucketClient.Modules.FileSystem.Application.Services;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.FileSystem.Tests;

/// <summary>rclone-crypt connections: what we write rclone decrypts and the other way round, the password retry and the licence gate.</summary>
public sealed class EncryptionJobTests
{
    private const string Password = "correct horse";

    private static BucketEndpoint EncryptedSftp(LocalServer server, string password) =>
        ConnectionJobTests.SftpEndpoint(server) with
        {
            ConnectionName = "encrypted sftp",
            Encryption = new EncryptionOptions(EncryptionNameMode.Standard, EncryptionNameEncoding.Base32, true, password, ""),
        };

    /// <summary>The stack a licensed writable open builds behind the licence check.</summary>
    private static async Task<RemoteDirectoryFileSystem> OpenWritableBehindGateAsync(ServiceProvider services, BucketEndpoint endpoint)
    {
        var protocol = await services.GetRequiredService<IRemoteFileProtocolFactory>().ConnectAsync(endpoint, new AnsweringTrustPrompt(true), CancellationToken.None);
        var encrypting = new EncryptingRemoteFileProtocol(protocol, EncryptionSession.Create(endpoint.Encryption!, new EncryptionPasswords(Password, "")));
        Assert.Equal(EncryptionCheck.Created, await encrypting.VerifyAsync(createControlFile: true, CancellationToken.None));
        return new RemoteDirectoryFileSystem(endpoint.ConnectionName, false, encrypting,
            services.GetRequiredService<IContentCacheFactory>().Create(endpoint), TimeSpan.FromSeconds(30), TimeProvider.System,
            NullLogger<RemoteDirectoryFileSystem>.Instance);
    }

    [Fact]
    public async Task EncryptedContentAndNamesCrossCheckWithRclone()
    {
        await using var server = await LocalServer.RcloneAsync("sftp", "user", "secret");
        var catalog = new TestCatalog();
        var endpoint = EncryptedSftp(server, Password);
        var id = catalog.Add(endpoint);
        await using var services = Harness.Build(catalog);
        var rclone = new RcloneCrypt(server.Directory, Password);

        await using (var fileSystem = await OpenWritableBehindGateAsync(services, endpoint))
        {
            await fileSystem.CreateDirectoryAsync("/docs", CancellationToken.None);
            await Harness.WriteAllAsync(fileSystem, "/docs/note.txt", "written by the client");
        }

        Assert.DoesNotContain("docs", Directory.GetDirectories(server.Directory).Select(Path.GetFileName));
        Assert.Equal("written by the client", System.Text.Encoding.UTF8.GetString(await rclone.CatAsync("docs/note.txt")));

        // Three blocks and a bit, so the read crosses block boundaries.
        var data = new byte[3 * 65536 + 1234];
        Random.Shared.NextBytes(data);
        await rclone.WriteAsync("from-rclone/data.bin", data);

        await using var reader = await services.GetRequiredService<IBucketFileSystemFactory>()
            .OpenAsync(id, readOnly: true, new AnsweringTrustPrompt(true), CancellationToken.None);
        Assert.Contains(await reader.ListDirectoryAsync("/", CancellationToken.None), entry => entry.Name == "from-rclone");
        var entry = Assert.Single(await reader.ListDirectoryAsync("/from-rclone", CancellationToken.None));
        Assert.Equal(("data.bin", (long)data.Length), (entry.Name, entry.Size));
        var range = new byte[100];
        Assert.Equal(100, await reader.ReadRangeAsync("/from-rclone/data.bin", 65536 - 50, range, CancellationToken.None));
        Assert.Equal(data.AsSpan(65536 - 50, 100).ToArray(), range);
        var local = Path.Combine(LocalServer.NewDirectory(), "data.bin");
        await reader.DownloadFileAsync("/from-rclone/data.bin", local, null, CancellationToken.None);
        Assert.Equal(data, await File.ReadAllBytesAsync(local));
    }

    [Fact]
    public async Task WrongPasswordIsAskedAgain()
    {
        await using var server = await LocalServer.RcloneAsync("sftp", "user", "secret");
        var catalog = new TestCatalog();
        var id = catalog.Add(EncryptedSftp(server, "wrong stored password"));
        var prompt = new QueuedPasswordPrompt("still wrong", Password);
        await using var services = Harness.Build(catalog, s => s.AddSingleton<IEncryptionPasswordPrompt>(prompt));
        await using (await OpenWritableBehindGateAsync(services, EncryptedSftp(server, Password)))
        {
        }

        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>()
            .OpenAsync(id, readOnly: true, new AnsweringTrustPrompt(true), CancellationToken.None);

        Assert.Equal(2, prompt.Requests.Count);
        Assert.All(prompt.Requests, request => Assert.True(request.PreviousAttemptFailed));
        Assert.True(fileSystem.Features.HasFlag(FileSystemFeatures.Encrypted));
    }

    [Fact]
    public async Task WrongPasswordWithoutPromptIsRefused()
    {
        await using var server = await LocalServer.RcloneAsync("sftp", "user", "secret");
        var catalog = new TestCatalog();
        var id = catalog.Add(EncryptedSftp(server, "wrong stored password"));
        await using var services = Harness.Build(catalog);
        await using (await OpenWritableBehindGateAsync(services, EncryptedSftp(server, Password)))
        {
        }

        var error = await Assert.ThrowsAsync<FileSystemException>(() => services.GetRequiredService<IBucketFileSystemFactory>()
            .OpenAsync(id, readOnly: true, new AnsweringTrustPrompt(true), CancellationToken.None));
        Assert.Equal(FileSystemError.EncryptionPasswordWrong, error.Error);
    }

    [Fact]
    public async Task UnlicensedWritableOpenOfEncryptedConnectionIsReadOnly()
    {
        await using var server = await LocalServer.RcloneAsync("sftp", "user", "secret");
        var catalog = new TestCatalog();
        var endpoint = EncryptedSftp(server, Password);
        var id = catalog.Add(endpoint);
        await using var services = Harness.Build(catalog, s => s
            .AddLicensing(options =>
            {
                options.ServerBaseUrl = new Uri("http://127.0.0.1:9/");
                options.PurchaseUrl = new Uri("http://127.0.0.1:9/buy");
                options.TokenPublicKeyPem = System.Security.Cryptography.ECDsa.Create().ExportSubjectPublicKeyInfoPem();
                options.MachineIdSalt = "tests";
                options.LicenseFilePath = Path.Combine(LocalServer.NewDirectory(), "license.json");
            })
            .AddEntitlements(status => status.IsLicensed ? LicenseFeatures.Pro : LicenseFeatures.Free));
        await using (await OpenWritableBehindGateAsync(services, endpoint))
        {
        }

        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>()
            .OpenAsync(id, readOnly: false, new AnsweringTrustPrompt(true), CancellationToken.None);

        Assert.True(fileSystem.IsReadOnly);
        var error = await Assert.ThrowsAsync<FileSystemException>(() => fileSystem.CreateDirectoryAsync("/new", CancellationToken.None));
        Assert.Equal(FileSystemError.AccessDenied, error.Error);
    }
}
