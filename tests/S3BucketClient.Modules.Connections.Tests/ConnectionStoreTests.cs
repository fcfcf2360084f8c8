using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Application.DTO;
using S3BucketClient.Modules.Connections.Application.Interactors;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.Security;

namespace S3BucketClient.Modules.Connections.Tests;

/// <summary>Adding, editing, deleting and reading connections through the interactor and the catalog.</summary>
public sealed class ConnectionStoreTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    internal static BucketConnectionDraft S3Draft(string name, string secret = "s3-secret") =>
        new(null, name, StorageProvider.MinIO, "http://127.0.0.1:9000", "", "photos", "2024", true, "AKIAMINIO", secret);

    [Fact]
    public async Task Add_saves_each_provider_with_its_secret_in_the_secret_store_only()
    {
        using var services = Host.Start();
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        var store = services.GetRequiredService<ISecretStore>();

        var s3 = await interactor.SaveAsync(S3Draft("MinIO"), None);
        var azure = await interactor.SaveAsync(new BucketConnectionDraft(
            null, "Azure", StorageProvider.AzureBlobStorage, "", "", "docs", "", null, "", "azure-account-key",
            AzureAccountName: "devstoreaccount1", AzureAuthMode: AzureAuthMode.AccountKey), None);
        var sftp = await interactor.SaveAsync(new BucketConnectionDraft(
            null, "SFTP", StorageProvider.Sftp, "", "", "", "", null, "", "sftp-password")
        { Host = "sftp.example.com", UserName = "deploy", RootPath = "/srv/data" }, None);
        var ftp = await interactor.SaveAsync(new BucketConnectionDraft(
            null, "FTP", StorageProvider.Ftp, "", "", "", "", null, "", "ftp-password")
        { Host = "ftp.example.com", UserName = "uploader", FtpEncryption = FtpEncryption.Implicit }, None);
        var webDav = await interactor.SaveAsync(new BucketConnectionDraft(
            null, "WebDAV", StorageProvider.WebDav, "https://cloud.example.com/remote.php/dav/files/ann/", "", "", "", null, "", "dav-password")
        { UserName = "ann" }, None);

        var saved = await interactor.GetAllAsync(None);
        Assert.Equal(["MinIO", "Azure", "SFTP", "FTP", "WebDAV"], saved.Select(c => c.Name));
        Assert.True(saved[0].ForcePathStyle);
        Assert.Equal("2024/", saved[0].RootPrefix);
        Assert.Equal(990, ftp.EffectivePort);
        Assert.Equal("cloud.example.com", webDav.Host);
        Assert.Equal("s3-secret", await store.GetAsync($"bucket-connection:{s3.Id}", None));
        Assert.Equal("azure-account-key", await store.GetAsync($"bucket-connection:{azure.Id}", None));
        Assert.Equal("sftp-password", await store.GetAsync($"bucket-connection:{sftp.Id}", None));
        Assert.Equal("ftp-password", await store.GetAsync($"bucket-connection:{ftp.Id}", None));
        Assert.Equal("dav-password", await store.GetAsync($"bucket-connection:{webDav.Id}", None));

        var json = await File.ReadAllTextAsync(AppPaths.ConnectionsFilePath, None);
        Assert.Contains("AKIAMINIO", json);
        foreach (var secret in new[] { "s3-secret", "azure-account-key", "sftp-password", "ftp-password", "dav-password" })
        {
            Assert.DoesNotContain(secret, json);
        }
    }

    [Fact]
    public async Task Edit_keeps_the_change_and_an_empty_secret_field_keeps_the_stored_secret()
    {
        using var services = Host.Start();
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        var saved = await interactor.SaveAsync(S3Draft("Backups"), None);

        await interactor.SaveAsync(S3Draft("Backups 2025", secret: "") with { Id = saved.Id, BucketName = "archive" }, None);

        // A fresh provider reads the file again, as after a restart.
        using var restarted = Host.Reopen();
        var endpoint = await restarted.GetRequiredService<IBucketConnectionCatalog>().ResolveEndpointAsync(saved.Id, None);
        Assert.Equal("Backups 2025", endpoint.ConnectionName);
        Assert.Equal("archive", endpoint.BucketName);
        Assert.Equal("s3-secret", endpoint.SecretAccessKey);
    }

    [Fact]
    public async Task Delete_removes_the_record_and_its_secrets()
    {
        using var services = Host.Start();
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        var store = services.GetRequiredService<ISecretStore>();
        var kept = await interactor.SaveAsync(S3Draft("Kept"), None);
        var deleted = await interactor.SaveAsync(S3Draft("Deleted") with
        {
            Encryption = new EncryptionDraft(EncryptionNameMode.Standard, EncryptionNameEncoding.Base32, true, "crypt-pw", "", false, true),
        }, None);
        Assert.Equal("crypt-pw", await store.GetAsync($"bucket-connection:{deleted.Id}:crypt-password", None));

        await interactor.DeleteAsync(deleted.Id, None);

        Assert.Equal([kept.Id], (await interactor.GetAllAsync(None)).Select(c => c.Id));
        Assert.Null(await store.GetAsync($"bucket-connection:{deleted.Id}", None));
        Assert.Null(await store.GetAsync($"bucket-connection:{deleted.Id}:crypt-password", None));
    }

    [Fact]
    public async Task Catalog_lists_sorted_summaries_finds_by_id_or_name_and_resolves_endpoints()
    {
        using var services = Host.Start();
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        var catalog = services.GetRequiredService<IBucketConnectionCatalog>();
        var zulu = await interactor.SaveAsync(S3Draft("zulu"), None);
        var alpha = await interactor.SaveAsync(new BucketConnectionDraft(
            null, "Alpha", StorageProvider.Wasabi, "", "eu-central-1", "", "", null, "", ""), None);

        var summaries = await catalog.GetSummariesAsync();
        Assert.Equal(["Alpha", "zulu"], summaries.Select(s => s.Name));
        Assert.Equal("https://s3.eu-central-1.wasabisys.com", summaries[0].Endpoint);
        Assert.Equal(zulu.Id, (await catalog.FindAsync("ZULU", None))!.Id);
        Assert.Equal(alpha.Id, (await catalog.FindAsync(alpha.Id.ToString(), None))!.Id);
        Assert.Null(await catalog.FindAsync("nobody", None));

        var endpoint = await catalog.ResolveEndpointAsync(zulu.Id, None);
        Assert.Equal(("http://127.0.0.1:9000", "AKIAMINIO", "s3-secret", true, "2024/"),
            (endpoint.ServiceUrl, endpoint.AccessKeyId, endpoint.SecretAccessKey, endpoint.ForcePathStyle, endpoint.RootPrefix));
        var keyless = await catalog.ResolveEndpointAsync(alpha.Id, None);
        Assert.Null(keyless.AccessKeyId);

        await services.GetRequiredService<ISecretStore>().DeleteAsync($"bucket-connection:{zulu.Id}", None);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.ResolveEndpointAsync(zulu.Id, None));
        Assert.Equal(string.Format(Strings.SecretMissingFor, "zulu"), missing.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.ResolveEndpointAsync(BucketConnectionId.New(), None));
    }

    [Fact]
    public async Task Save_refuses_a_taken_name_and_a_missing_secret()
    {
        using var services = Host.Start();
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        await interactor.SaveAsync(S3Draft("Prod"), None);

        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => interactor.SaveAsync(S3Draft("prod"), None));
        Assert.Equal(string.Format(Strings.NameTaken, "prod"), taken.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => interactor.SaveAsync(S3Draft("Other", secret: ""), None));
        var noPassword = await Assert.ThrowsAsync<ArgumentException>(() => interactor.SaveAsync(new BucketConnectionDraft(
            null, "SFTP", StorageProvider.Sftp, "", "", "", "", null, "", "") { Host = "h.example.com", UserName = "u" }, None));
        Assert.StartsWith(Strings.PasswordRequired, noPassword.Message);
    }
}
