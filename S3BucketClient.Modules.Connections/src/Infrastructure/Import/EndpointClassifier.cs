using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.Connections.Infrastructure.Import;

/// <summary>
/// Tells from an S3 endpoint URL which provider it belongs to. Amazon's own endpoints drop the URL
/// (the region says all); other clouds and unknown servers keep it.
/// </summary>
public static class EndpointClassifier
{
    public sealed record Classified(StorageProvider Provider, string? ServiceUrl, string? Region);

    /// <param name="endpointUrl">The endpoint as another tool saved it; a missing scheme means https.</param>
    /// <param name="region">The region saved next to it, if any.</param>
    /// <param name="providerHint">What the other tool called the provider, used for unknown hosts.</param>
    /// <param name="toleratePath">Whether a path after the host is dropped (true) or kept.</param>
    public static Classified Classify(string? endpointUrl, string? region, StorageProvider? providerHint, bool toleratePath)
    {
        region = string.IsNullOrWhiteSpace(region) ? null : region.Trim();
        if (string.IsNullOrWhiteSpace(endpointUrl))
        {
            return new Classified(providerHint ?? StorageProvider.AmazonS3, null, region);
        }

        var text = endpointUrl.Trim();
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
        {
            return new Classified(providerHint ?? StorageProvider.S3Compatible, endpointUrl.Trim(), region);
        }

        var host = uri.Host.ToLowerInvariant();
        var serviceUrl = toleratePath ? uri.GetLeftPart(UriPartial.Authority) : text.TrimEnd('/');

        if (host == "amazonaws.com" || host.EndsWith(".amazonaws.com", StringComparison.Ordinal))
        {
            return new Classified(StorageProvider.AmazonS3, null, region ?? RegionAfterS3Label(host, "amazonaws"));
        }

        if (host.EndsWith(".r2.cloudflarestorage.com", StringComparison.Ordinal))
        {
            return new Classified(StorageProvider.CloudflareR2, serviceUrl, region);
        }

        if (host.EndsWith("wasabisys.com", StringComparison.Ordinal))
        {
            return new Classified(StorageProvider.Wasabi, serviceUrl, region ?? RegionAfterS3Label(host, "wasabisys"));
        }

        if (host.EndsWith(".digitaloceanspaces.com", StringComparison.Ordinal))
        {
            var labels = host.Split('.');
            // "nyc3.digitaloceanspaces.com", or "bucket.nyc3.digitaloceanspaces.com".
            return new Classified(StorageProvider.DigitalOceanSpaces, serviceUrl, region ?? labels[^3]);
        }

        if (host.EndsWith(".backblazeb2.com", StringComparison.Ordinal))
        {
            return new Classified(StorageProvider.BackblazeB2, serviceUrl, region ?? RegionAfterS3Label(host, "backblazeb2"));
        }

        if (host == "storage.googleapis.com")
        {
            return new Classified(StorageProvider.GoogleCloudStorage, serviceUrl, region);
        }

        return new Classified(providerHint ?? StorageProvider.S3Compatible, serviceUrl, region);
    }

    /// <summary>
    /// A bucket path as some tools store it: "/bucket/folder/sub" gives ("bucket", "folder/sub"),
    /// a bare bucket gives a null prefix, and an empty path gives ("", null).
    /// </summary>
    public static (string Bucket, string? Prefix) SplitBucketPath(string? path)
    {
        var trimmed = (path ?? "").Trim().Replace('\\', '/').Trim('/');
        if (trimmed.Length == 0)
        {
            return ("", null);
        }

        var slash = trimmed.IndexOf('/');
        return slash < 0 ? (trimmed, null) : (trimmed[..slash], trimmed[(slash + 1)..]);
    }

    /// <summary>
    /// The region in hosts such as "s3.eu-west-1.amazonaws.com", "s3-eu-west-1.amazonaws.com" or
    /// "s3.us-west-004.backblazeb2.com"; null for a global host like "s3.amazonaws.com".
    /// </summary>
    private static string? RegionAfterS3Label(string host, string domainLabel)
    {
        var labels = host.Split('.');
        var end = Array.IndexOf(labels, domainLabel);
        for (var i = 0; i < end; i++)
        {
            if (labels[i].StartsWith("s3-", StringComparison.Ordinal))
            {
                return labels[i]["s3-".Length..];
            }

            if (labels[i] == "s3" && i + 1 < end)
            {
                var next = labels[i + 1];
                // "s3.dualstack.eu-west-1.amazonaws.com" keeps its region one label further on.
                if (next == "dualstack" && i + 2 < end)
                {
                    return labels[i + 2];
                }

                return next;
            }
        }

        return null;
    }
}
