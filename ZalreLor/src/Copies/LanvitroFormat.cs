/*
 * Defines the JSON shapes of footer, session and transaction metadata, mapped to snake_case names
 * through JsonPropertyName. Properties absent from the JSON keep their initializers, so Id, Tag
 * and the lists stay empty rather than null. Nullable properties stay null, which separates a
 * missing value from zero.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace ZalreLor.Copies;

/// <summary>
/// Resource contained in the file, as recorded in the footer: extension and optional byte length.
/// </summary>
public sealed record FooterResource(string Extension, long? Size);
/// <summary>
/// Footer metadata of a fragment; Type, IsHidden and CreationDateUtcMs are not nullable, so when
/// absent they read as 0 or false.
/// </summary>
public sealed class FooterInfo
{
    /// <summary>ID of the previous version of the fragment.</summary>
    [JsonPropertyName("previous_id")]
    public string? PreviousId { get; set; }
    /// <summary>Collection identifier.</summary>
    [JsonPropertyName("collection_id")]
    public string? CollectionId { get; set; }
    /// <summary>Creator UUID.</summary>
    [JsonPropertyName("creator_id")]
    public string? CreatorId { get; set; }
    [JsonPropertyName("creator_name")]
    public string? CreatorName { get; set; }
    [JsonPropertyName("creator_type")]
    public int? CreatorType { get; set; }
    /// <summary>Type of fragment content.</summary>
    [JsonPropertyName("type")]
    public int Type { get; set; }
    [JsonPropertyName("is_hidden")]
    public bool IsHidden { get; set; }
    /// <summary>Creation date (UTC, ms).</summary>
    [JsonPropertyName("created_ms")]
    public long CreationDateUtcMs { get; set; }
    /// <summary>Human-readable label.</summary>
    [JsonPropertyName("label")]
    public string? Label { get; set; }
    /// <summary>Size of the fragment data.</summary>
    [JsonPropertyName("size")]
    public long? Size { get; set; }
    /// <summary>Actual data length.</summary>
    [JsonPropertyName("data_size")]
    public long? DataSize { get; set; }
    /// <summary>Deduplication session identifier.</summary>
    [JsonPropertyName("dedup_session")]
    public string? DeduplicationSession { get; set; }
    /// <summary>
    /// Stays an empty string when the footer has no id property.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    /// <summary>Resources in the file with their lengths.</summary>
    [JsonPropertyName("resources")]
    public List<FooterResource> Resources { get; set; } = [];
}
/// <summary>
/// Session metadata holding the transactions it lists, as strings, in JSON order.
/// </summary>
public sealed class SessionInfo
{
    [JsonPropertyName("transactions")]
    public List<string> Transactions { get; set; } = [];
}
/// <summary>
/// Transaction metadata with a tag and lists of blob and array numbers, each empty when absent.
/// </summary>
public sealed class TransactionInfo
{
    [JsonPropertyName("tag")]
    public string Tag { get; set; } = "";
    [JsonPropertyName("blobs")]
    public List<long> Blobs { get; set; } = [];
    [JsonPropertyName("arrays")]
    public List<long> Arrays { get; set; } = [];
}
