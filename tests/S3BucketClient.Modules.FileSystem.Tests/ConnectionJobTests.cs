using Amazon.Runtime;
using Amazon.S3;
using Azure.Storage.Blobs;
using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.FileSystem.Tests;

/// <summary>Each kind of connection opened as a file system through the module's own factory, against a local server.</summary>
public sealed class ConnectionJobTests
{
    /// <summary>Azurite's published development account.</summary>
    internal const string AzuriteAccount = "devstoreaccount1";
    internal const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    internal static BucketEndpoint S3Endpoint(LocalServer moto, string bucket) =>
        new("local s3", StorageProvider.S3Compatible, $"http://127.0.0.1:{moto.Port}", "us-east-1", bucket, "", ForcePathStyle: true, AccessKeyId: "test", SecretAccessKey: "test");

    internal static async Task CreateBucketAsync(LocalServer moto, string bucket, bool versioned = false)
    {
        using var s3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"), new AmazonS3Config { ServiceURL = $"http://127.0.0.1:{moto.Port}", ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
        await s3.PutBucketAsync(bucket);
        if (versioned)
            await s3.PutBucketVersioningAsync(new Amazon.S3.Model.PutBucketVersioningRequest { BucketName = bucket, VersioningConfig = new() { Status = VersionStatus.Enabled } });
    }

    [Fact]
    public async Task S3BucketOpensAsFileSystem()
    {
        await using var moto = await LocalServer.MotoAsync();
        await CreateBucketAsync(moto, "files");
        var catalog = new TestCatalog();
        var id = catalog.Add(S3Endpoint(moto, "files"));
        await using var services = Harness.Build(catalog);

        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(id, readOnly: false, CancellationToken.None);
        await Harness.ExerciseAsync(fileSystem);
    }

    [Fact]
    public async Task S3AccountConnectionListsBuckets()
    {
        await using var moto = await LocalServer.MotoAsync();
        await CreateBucketAsync(moto, "first-bucket");
        await CreateBucketAsync(moto, "second-bucket");
        var catalog = new TestCatalog();
        var id = catalog.Add(S3Endpoint(moto, ""));
        await using var services = Harness.Build(catalog);

        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(id, readOnly: false, CancellationToken.None);
        var buckets = await fileSystem.ListDirectoryAsync("/", CancellationToken.None);
        Assert.Equal(["first-bucket", "second-bucket"], buckets.Select(bucket => bucket.Name).Order());
        Assert.Equal(["first-bucket", "second-bucket"], (await services.GetRequiredService<IBucketLister>().ListBucketNamesAsync(S3Endpoint(moto, ""), CancellationToken.None)).Order());

        // An upload over an object that is cancelled after its first megabyte leaves no truncated copy.
        await Harness.WriteAllAsync(fileSystem, "/first-bucket/report.bin", "old");
        var local = Path.Combine(LocalServer.NewDirectory(), "report.bin");
        await File.WriteAllBytesAsync(local, new byte[2_500_000]);
        using var cancel = new CancellationTokenSource();
        try { await fileSystem.UploadFileAsync(local, "/first-bucket/report.bin", new CancelOnProgress(cancel), cancel.Token); }
        catch (OperationCanceledException) { }
        Assert.Contains((await fileSystem.GetEntryAsync("/first-bucket/report.bin", CancellationToken.None))!.Size, new long[] { 3, 2_500_000 });
    }

    private sealed class CancelOnProgress(CancellationTokenSource cancel) : IProgress<long>
    {
        public void Report(long value) => cancel.Cancel();
    }

    [Fact]
    public async Task AzureContainerOpensAsFileSystem()
    {
        await using var azurite = await LocalServer.AzuriteAsync();
        var serviceUrl = $"http://127.0.0.1:{azurite.Port}/{AzuriteAccount}";
        await new BlobServiceClient(new Uri(serviceUrl), new Azure.Storage.StorageSharedKeyCredential(AzuriteAccount, AzuriteKey))
            .CreateBlobContainerAsync("files");
        var catalog = new TestCatalog();
        var id = catalog.Add(new BucketEndpoint("local azure", StorageProvider.AzureBlobStorage, serviceUrl, "", "files", "")
        {
            Azure = new AzureBlobOptions(AzuriteAccount, AzureAuthMode.AccountKey, AzuriteKey),
        });
        await using var services = Harness.Build(catalog);

        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(id, readOnly: false, CancellationToken.None);
        await Harness.ExerciseAsync(fileSystem);
    }

    internal static BucketEndpoint SftpEndpoint(LocalServer server) =>
        new("local sftp", StorageProvider.Sftp, null, "", "", "")
        {
            Sftp = new SftpOptions("127.0.0.1", server.Port, "user", SftpAuthMode.Password, "secret", null, null, ""),
        };

    [Fact]
    public async Task SftpServerOpensAsFileSystem()
    {
        await using var server = await LocalServer.RcloneAsync("sftp", "user", "secret");
        var catalog = new TestCatalog();
        var id = catalog.Add(SftpEndpoint(server));
        await using var services = Harness.Build(catalog);

        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>()
            .OpenAsync(id, readOnly: false, new AnsweringTrustPrompt(true), CancellationToken.None);
        await Harness.ExerciseAsync(fileSystem);
    }

    [Fact]
    public async Task WebDavServerOpensAsFileSystem()
    {
        await using var server = await LocalServer.RcloneAsync("webdav", "user", "secret");
        var catalog = new TestCatalog();
        var id = catalog.Add(new BucketEndpoint("local webdav", StorageProvider.WebDav, null, "", "", "")
        {
            WebDav = new WebDavOptions(new Uri($"http://127.0.0.1:{server.Port}/"), "user", "secret"),
        });
        await using var services = Harness.Build(catalog);

        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(id, readOnly: false, CancellationToken.None);
        await Harness.ExerciseAsync(fileSystem);
    }

    [Fact]
    public async Task FtpServerOpensAsFileSystem()
    {
        await using var server = await LocalServer.FtpAsync("user", "secret");
        var catalog = new TestCatalog();
        var id = catalog.Add(new BucketEndpoint("local ftp", StorageProvider.Ftp, null, "", "", "")
        {
            Ftp = new FtpOptions("127.0.0.1", server.Port, "user", "secret", FtpEncryption.None, true, ""),
        });
        await using var services = Harness.Build(catalog);

        await using var fileSystem = await services.GetRequiredService<IBucketFileSystemFactory>().OpenAsync(id, readOnly: false, CancellationToken.None);
        await Harness.ExerciseAsync(fileSystem);
    }
}
