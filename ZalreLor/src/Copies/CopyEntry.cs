/*
 * Describes one backup copy found on surviving tapes as an immutable record: its identity and
 * owning backup, creator and medium metadata, and the evidence for its completeness. That evidence
 * is the chain of LTFS file ids, the found and missing catalog files, the size mismatches and the
 * tapes needed to read it back. Required members must be set when the record is created;
 * FoundFiles defaults to an empty list. The record holds no logic, so every flag, Complete
 * included, is exactly what the code that builds it stores.
 */
using System;
using System.Collections.Generic;

namespace ZalreLor.Copies;

/// <summary>
/// A single content copy of a medium, as recorded in a surviving LTFS footer:
/// which files (UUIDs) make it up — including the files of its whole
/// incremental chain — which backup (resource base) it belongs to, the optical
/// deduplication result and which surviving tapes back it.
/// </summary>
public sealed record CopyEntry
{
    /// <summary>Identifier of the copy (the UUID of the latest LTFS file).</summary>
    public required string Id { get; init; }

    /// <summary>
    /// The backup this copy belongs to, e.g. files/&lt;ownerId&gt;/20190123/Test5.
    /// A directory in which several uploads landed is reported once.
    /// May be empty for LTFS copies that predate the resourceBase attribute.
    /// </summary>
    public required string ResourceBase { get; init; }

    // ---- creator & collection (EldalinServerSDK.MediumInfo) ----------------

    public string? CreatorId { get; init; }
    /// <summary>
    /// The creator and collection fields are nullable and not required, so they stay null when the
    /// footer did not carry them.
    /// </summary>
    public string? CreatorName { get; init; }
    /// <summary>EldalinEnums.XBackupCreatorType, e.g. simpleUser, microVvault, server.</summary>
    public int? CreatorType { get; init; }
    public string? CollectionId { get; init; }
    public string? Label { get; init; }

    // ---- medium data ------------------------------------------------------

    /// <summary>MediumInfo.Type, e.g. quickBackup, fullBackup, resource.</summary>
    public required string Type { get; init; }
    /// <summary>
    /// Not required, so a copy created without a date gets DateTime.MinValue rather than null.
    /// </summary>
    public DateTime CreatedUtc { get; init; }
    /// <summary>Original size from the server when known; otherwise a lower bound (sum of file sizes).</summary>
    public long? Size { get; init; }
    /// <summary>
    /// Stored as given; nothing in this record filters hidden copies out of any list.
    /// </summary>
    public bool IsHidden { get; init; }

    // ---- completeness -----------------------------------------------------

    /// <summary>UUIDs of all LTFS files making up this copy: the chain ids in order.</summary>
    public required IReadOnlyList<string> Chain { get; init; }

    /// <summary>Whether all chain ids were reachable in the catalog.</summary>
    public bool ChainComplete { get; init; }

    /// <summary>Optical deduplication fired — payload was replaced by a marker extent of one 64 KB block.</summary>
    public bool Deduplicated { get; init; }

    /// <summary>
    /// The real sizes of marker-deduplicated files were found outside the
    /// surviving footers (dataset file mapping). Without this, Size stays a
    /// lower bound even though transport.info is gone.
    /// </summary>
    public bool DeduplicationResolved { get; init; }

    /// <summary>Number of logical catalog files in the chain.</summary>
    public int RequiredFiles { get; init; }

    /// <summary>Catalog files whose bytes are present on at least one surviving tape (marker dedup excluded).</summary>
    public IReadOnlyList<string> FoundFiles { get; init; } = Array.Empty<string>();

    /// <summary>Catalog files with no bytes at all on any surviving tape.</summary>
    public required IReadOnlyList<string> MissingFiles { get; init; }

    /// <summary>Files whose per-file data sizes don't add up to the recorded original size.</summary>
    public required IReadOnlyList<string> SizeMismatches { get; init; }

    /// <summary>Surviving tapes backing this copy (sorted by barcode).</summary>
    public required IReadOnlyList<string> RequiredTapes { get; init; }

    /// <summary>
    /// Nothing here derives Complete from ChainComplete, MissingFiles or SizeMismatches, so it only
    /// agrees with them when the code that builds the record sets them consistently.
    /// </summary>
    public bool Complete { get; init; }
}
