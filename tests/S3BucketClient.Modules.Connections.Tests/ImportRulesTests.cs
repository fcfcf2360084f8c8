using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Infrastructure.Import;

namespace S3BucketClient.Modules.Connections.Tests;

/// <summary>The INI reader and the endpoint classifier the import sources rest on.</summary>
public sealed class ImportRulesTests
{
    [Fact]
    public void Ini_reads_sections_in_order_values_at_the_first_equals_and_nested_blocks()
    {
        var document = IniDocument.Parse(
            "\uFEFFignored = before any section\r\n" +
            "# comment\n" +
            "[profile dev]\n" +
            "region = eu-west-1\n" +
            "; another comment\n" +
            "s3 =\n" +
            "    endpoint_url = http://127.0.0.1:9000\n" +
            "    addressing_style = path\n" +
            "output = json\n" +
            "[remote]\n" +
            "PASS = a=b#c\n" +
            "empty =\n" +
            "[remote]\n");

        Assert.Equal(["profile dev", "remote", "remote"], document.Sections.Select(s => s.Name));
        var dev = document.Sections[0];
        Assert.Equal("eu-west-1", dev.Get("region"));
        Assert.Equal("http://127.0.0.1:9000", dev.GetNested("s3", "endpoint_url"));
        Assert.Equal("path", dev.GetNested("s3", "addressing_style"));
        Assert.Equal("json", dev.Get("output"));
        Assert.Null(dev.Get("endpoint_url"));
        Assert.Null(dev.Get("ignored"));
        Assert.Equal("a=b#c", document.Sections[1].Get("pass"));
        Assert.Equal("", document.Sections[1].Get("empty"));
        Assert.Empty(document.Sections[2].Values);
    }

    [Theory]
    [InlineData(null, null, StorageProvider.AmazonS3, null, null)]
    [InlineData("https://s3.eu-west-2.amazonaws.com", null, StorageProvider.AmazonS3, null, "eu-west-2")]
    [InlineData("s3-us-west-1.amazonaws.com", null, StorageProvider.AmazonS3, null, "us-west-1")]
    [InlineData("https://0123abcd.r2.cloudflarestorage.com/bucket", null, StorageProvider.CloudflareR2, "https://0123abcd.r2.cloudflarestorage.com", null)]
    [InlineData("https://s3.eu-central-1.wasabisys.com", null, StorageProvider.Wasabi, "https://s3.eu-central-1.wasabisys.com", "eu-central-1")]
    [InlineData("fra1.digitaloceanspaces.com", null, StorageProvider.DigitalOceanSpaces, "https://fra1.digitaloceanspaces.com", "fra1")]
    [InlineData("https://s3.us-west-004.backblazeb2.com", null, StorageProvider.BackblazeB2, "https://s3.us-west-004.backblazeb2.com", "us-west-004")]
    [InlineData("https://storage.googleapis.com", null, StorageProvider.GoogleCloudStorage, "https://storage.googleapis.com", null)]
    [InlineData("http://127.0.0.1:9000/", StorageProvider.MinIO, StorageProvider.MinIO, "http://127.0.0.1:9000", null)]
    [InlineData("http://nas.local:9000", null, StorageProvider.S3Compatible, "http://nas.local:9000", null)]
    public void Classifier_tells_the_provider_from_the_endpoint(
        string? url, StorageProvider? hint, StorageProvider provider, string? serviceUrl, string? region)
    {
        var classified = EndpointClassifier.Classify(url, null, hint, toleratePath: true);

        Assert.Equal((provider, serviceUrl, region), (classified.Provider, classified.ServiceUrl, classified.Region));
    }

    [Fact]
    public void Classifier_keeps_a_given_region_and_splits_bucket_paths()
    {
        Assert.Equal("ap-south-1", EndpointClassifier.Classify("https://s3.amazonaws.com", "ap-south-1", null, true).Region);
        Assert.Equal(("b", "x/y"), EndpointClassifier.SplitBucketPath("/b/x/y/"));
        Assert.Equal(("b", (string?)null), EndpointClassifier.SplitBucketPath("b"));
        Assert.Equal(("", (string?)null), EndpointClassifier.SplitBucketPath(" / "));
    }
}
