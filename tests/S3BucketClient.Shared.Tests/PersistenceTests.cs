using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Shared.Tests;

public sealed class PersistenceTests
{
    private sealed record Sample(string Name);

    [Fact]
    public async Task A_corrupt_file_is_kept_aside_and_the_default_returned()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("s3bc-store-").FullName, "settings.json");
        await File.WriteAllTextAsync(path, "{ not json", TestContext.Current.CancellationToken);
        string? reported = null;
        var store = new AtomicJsonFileStore<Sample>(path, () => new Sample("default"), (file, _) => reported = file);

        var value = await store.ReadAsync(TestContext.Current.CancellationToken);

        Assert.Equal("default", value.Name);
        Assert.Equal(path, reported);
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "settings.json.corrupt-*"));
        Assert.Equal("{ not json", await File.ReadAllTextAsync(backup, TestContext.Current.CancellationToken));
    }
}
