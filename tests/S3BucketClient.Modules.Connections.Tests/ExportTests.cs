using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Application.DTO;
using S3BucketClient.Modules.Connections.Application.Interactors;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.Connections.Tests;

/// <summary>Exporting a connection as an rclone config that Debian's rclone reads and uses.</summary>
public sealed class ExportTests
{
    private static BucketConnectionDraft Draft(string serviceUrl, string bucket) =>
        new(null, "Exported", StorageProvider.MinIO, serviceUrl, "us-east-1", bucket, "", true, "testing", "testing-secret")
        {
            Encryption = new EncryptionDraft(EncryptionNameMode.Standard, EncryptionNameEncoding.Base32, true, "crypt pass", "pepper", true, true),
        };

    [Fact]
    public async Task Exported_config_lets_rclone_reach_the_bucket_and_read_what_it_encrypts()
    {
        using var services = Host.Start();
        using var moto = new MotoServer();
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        var config = Path.Combine(Host.Root, "exported-rclone.conf");

        await File.WriteAllTextAsync(config,
            await interactor.ExportRcloneConfigAsync(Draft(moto.Url, "exports"), CancellationToken.None));

        var shown = Host.Run("rclone", "--config", config, "config", "show");
        Assert.Contains("[Exported]", shown);
        Assert.Contains("[Exported-crypt]", shown);
        Assert.DoesNotContain("crypt pass", shown);
        Host.Run("rclone", "--config", config, "mkdir", "Exported:exports");
        var local = Path.Combine(Host.Root, "hello.txt");
        await File.WriteAllTextAsync(local, "hello through crypt");
        Host.Run("rclone", "--config", config, "copyto", local, "Exported-crypt:notes/hello.txt");

        Assert.Equal("hello through crypt", Host.Run("rclone", "--config", config, "cat", "Exported-crypt:notes/hello.txt"));
        var stored = Host.Run("rclone", "--config", config, "lsf", "-R", "Exported:exports").Trim().Split('\n');
        Assert.Equal(2, stored.Length);
        Assert.DoesNotContain(stored, name => name.Contains("hello") || name.Contains("notes"));
    }

    [Fact]
    public async Task An_encrypted_export_needs_a_bucket_and_the_password()
    {
        using var services = Host.Start();
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();

        var noBucket = await Assert.ThrowsAsync<InvalidOperationException>(
            () => interactor.ExportRcloneConfigAsync(Draft("http://127.0.0.1:9", ""), CancellationToken.None));
        var noPassword = await Assert.ThrowsAsync<InvalidOperationException>(
            () => interactor.ExportRcloneConfigAsync(Draft("http://127.0.0.1:9", "b1") with
            {
                Encryption = new EncryptionDraft(EncryptionNameMode.Off, EncryptionNameEncoding.Base64, false, "", "", false, false),
            }, CancellationToken.None));

        Assert.Equal(Strings.RcloneExportNeedsBucket, noBucket.Message);
        Assert.Equal(Strings.RcloneExportNeedsPassword, noPassword.Message);
    }
}
