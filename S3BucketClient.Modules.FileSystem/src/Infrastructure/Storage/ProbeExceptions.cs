namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// The S3 Listing probe found the regional endpoint answering for a bucket that lives in
/// <see cref="Region"/>.
/// </summary>
internal sealed class BucketInOtherRegionException(string region, Exception? innerException = null) : Exception(null, innerException)
{
    /// <summary>
    /// This is stored exactly as passed in and is the only data the exception carries besides its
    /// default message.
    /// </summary>
    public string Region { get; } = region;
}

/// <summary>The endpoint answered an S3 Listing with something that is no S3 (ListAllMyBucketsResult) at all.</summary>
internal sealed class NotAnS3ResponseException()
    : Exception(Resources.Strings.NotAnS3Response)
{
}

/// <summary>The endpoint's answer is not a Blob service response.</summary>
internal sealed class NotABlobResponseException()
    : Exception(Resources.Strings.NotABlobResponse)
{
}
