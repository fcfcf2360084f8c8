namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// The sidebar payload for a failed connection check: <see cref="Stage"/> picks the glyph, the rest is
/// text.
/// </summary>
/// <param name="Stage">How far the probe got before the failure.</param>
/// <param name="Title">The diagnosis headline.</param>
/// <param name="Detail">One sentence, shown verbatim in the description card.</param>
/// <param name="Hint">An optional recommendation line.</param>
/// <param name="Technical">
/// The raw exception details; null when the failure has nothing beyond what the card says.
/// </param>
internal sealed record ConnectionDiagnosis(
    ConnectionStage Stage,
    string Title,
    string Detail,
    string? Hint,
    string? Technical)
{
    /// <summary>
    /// A region named by the storage system itself (the BucketInOtherRegion case, ADR-0015);
    /// otherwise null.
    /// </summary>
    public string? ExpectedRegion { get; init; }

    /// <summary>
    /// Whether the sidebar offers a rescan of the S3 Listing probe with the other S3 addressing.
    /// </summary>
    public bool TryOtherAddressing { get; init; }
}
