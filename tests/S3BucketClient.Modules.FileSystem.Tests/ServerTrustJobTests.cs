using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Infrastructure.Remote;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.FileSystem.Tests;

public sealed class ServerTrustJobTests
{
    [Fact]
    public async Task NewSftpServerAsksOnceAndChangedKeyIsRefused()
    {
        await using var server = await LocalServer.RcloneAsync("sftp", "user", "secret");
        var catalog = new TestCatalog();
        var id = catalog.Add(ConnectionJobTests.SftpEndpoint(server));
        await using var services = Harness.Build(catalog);
        var factory = services.GetRequiredService<IBucketFileSystemFactory>();

        var refusing = new AnsweringTrustPrompt(false);
        await Assert.ThrowsAsync<ServerTrustException>(() => factory.OpenAsync(id, true, refusing, CancellationToken.None));
        Assert.Equal(1, refusing.Asked);

        var trusting = new AnsweringTrustPrompt(true);
        await using (await factory.OpenAsync(id, true, trusting, CancellationToken.None))
        {
        }

        await using (await factory.OpenAsync(id, true, trusting, CancellationToken.None))
        {
        }

        Assert.Equal(1, trusting.Asked);

        // Another server that claims a host and port whose key is already on record.
        await using var impostor = await LocalServer.RcloneAsync("sftp", "user", "secret");
        await services.GetRequiredService<IServerTrustStore>().TrustAsync(
            new ServerIdentity(ServerIdentityKind.SshHostKey, "127.0.0.1", impostor.Port, "ssh-ed25519", "SHA256:recorded-before", null, null),
            CancellationToken.None);
        var impostorId = catalog.Add(ConnectionJobTests.SftpEndpoint(impostor));
        var asked = new AnsweringTrustPrompt(true);
        var error = await Assert.ThrowsAsync<ServerTrustException>(() => factory.OpenAsync(impostorId, true, asked, CancellationToken.None));
        Assert.Equal(ServerTrustFailure.Changed, error.Failure);
        Assert.Equal(0, asked.Asked);
    }
}
