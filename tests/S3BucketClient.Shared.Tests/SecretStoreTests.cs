using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.Security;

namespace S3BucketClient.Shared.Tests;

public sealed class SecretStoreTests
{
    [Fact]
    public async Task A_value_round_trips_and_stays_out_of_plain_text()
    {
        var ct = TestContext.Current.CancellationToken;
        await SecretStoreFactory.Create().SetAsync("bucket-connection:1", "s3cr3t-value", ct);

        // A fresh store, as after a restart.
        Assert.Equal("s3cr3t-value", await SecretStoreFactory.Create().GetAsync("bucket-connection:1", ct));
        foreach (var file in Directory.GetFiles(AppPaths.SecretsDirectory))
        {
            Assert.DoesNotContain("s3cr3t-value", await File.ReadAllTextAsync(file, ct));
        }
    }

    [Fact]
    public async Task Deleting_a_missing_key_does_not_fail()
    {
        var ct = TestContext.Current.CancellationToken;
        var store = SecretStoreFactory.Create();

        await store.DeleteAsync("bucket-connection:missing", ct);

        Assert.Null(await store.GetAsync("bucket-connection:missing", ct));
    }
}
