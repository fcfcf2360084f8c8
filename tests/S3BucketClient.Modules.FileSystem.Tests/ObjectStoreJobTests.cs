using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.FileSystem.Tests;

/// <summary>The object-storage jobs on a local S3 server: properties, share links, version history, snapshots.</summary>
public sealed class ObjectStoreJobTests
{
    private static async Task<(LocalServer Moto, ServiceProvider Services, IBucketFileSystem FileSystem, IBucketFileSystemFactory Factory, Connections.Contracts.BucketConnectionId Id)> OpenAsync(bool versioned)
    {
        var moto = await LocalServer.MotoAsync();
        await ConnectionJobTests.CreateBucketAsync(moto, "data", versioned);
        var catalog = new TestCatalog();
        var id = catalog.Add(ConnectionJobTests.S3Endpoint(moto, "data"));
        var services = Harness.Build(catalog);
        var factory = services.GetRequiredService<IBucketFileSystemFactory>();
        return (moto, services, await factory.OpenAsync(id, readOnly: false, CancellationToken.None), factory, id);
    }

    [Fact]
    public async Task ObjectPropertiesAndShareLink()
    {
        var (moto, services, fileSystem, _, _) = await OpenAsync(versioned: false);
        await using var _m = moto;
        await using var _s = services;
        await using var _f = fileSystem;
        var ct = CancellationToken.None;
        await Harness.WriteAllAsync(fileSystem, "/report.txt", "quarterly numbers");

        await fileSystem.SetMetadataAsync("/report.txt", new Dictionary<string, string> { ["project"] = "apollo" }, ct);
        Assert.Equal("apollo", (await fileSystem.GetMetadataAsync("/report.txt", ct))["project"]);

        // moto keeps an object's ACL at its owner's full control; the round trip goes through the mapper both ways.
        var acl = await fileSystem.GetAccessControlAsync("/report.txt", ct);
        var owner = Assert.Single(acl.Grants);
        Assert.Equal((GranteeKind.CanonicalUser, ObjectPermission.FullControl), (owner.Kind, owner.Permission));
        await fileSystem.SetAccessControlAsync("/report.txt", acl, ct);
        Assert.Equal(acl.OwnerId, (await fileSystem.GetAccessControlAsync("/report.txt", ct)).OwnerId);

        var link = await fileSystem.CreateShareLinkAsync("/report.txt", new ShareLinkRequest(TimeSpan.FromMinutes(10)), ct);
        using var http = new HttpClient();
        Assert.Equal("quarterly numbers", await http.GetStringAsync(link.Url, ct));
    }

    [Fact]
    public async Task VersionHistoryRestoreDeletedAndSnapshot()
    {
        var (moto, services, fileSystem, factory, id) = await OpenAsync(versioned: true);
        await using var _m = moto;
        await using var _s = services;
        await using var _f = fileSystem;
        var ct = CancellationToken.None;

        await Harness.WriteAllAsync(fileSystem, "/plan.txt", "first draft");
        await Task.Delay(1100);
        var between = DateTimeOffset.UtcNow;
        await Task.Delay(1100);
        await Harness.WriteAllAsync(fileSystem, "/plan.txt", "second draft");

        var versions = (await fileSystem.ListVersionsAsync("/plan.txt", null!, ct)).Versions;
        Assert.Equal(2, versions.Count);
        var older = Assert.Single(versions, version => !version.IsLatest);

        await using (var snapshot = await factory.OpenSnapshotAsync(id, between, ct))
        {
            Assert.True(snapshot.IsReadOnly);
            Assert.Equal("first draft", await Harness.ReadAllAsync(snapshot, "/plan.txt"));
        }

        await fileSystem.RestoreVersionAsync("/plan.txt", older.VersionId, ct);
        Assert.Equal("first draft", await Harness.ReadAllAsync(fileSystem, "/plan.txt"));

        await fileSystem.DeleteFileAsync("/plan.txt", ct);
        Assert.Contains(await fileSystem.ListDeletedAsync("/", ct), entry => entry is { Name: "plan.txt", IsDirectory: false, Size: 11 }); // "first draft"
        Assert.Equal(1, await fileSystem.RestoreDeletedAsync("/plan.txt", false, null, ct));
        Assert.Contains(await fileSystem.ListDirectoryAsync("/", ct), entry => entry.Name == "plan.txt");
    }
}
