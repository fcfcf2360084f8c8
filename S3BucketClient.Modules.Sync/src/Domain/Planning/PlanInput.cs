/*
 * Immutable input for sync planning. It holds the mode, the conflict policy, local, remote and
 * saved-state entries keyed by string, comparison settings, an excluded-entry count and an
 * optional content comparer.
 */
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Domain.Planning;
public sealed record PlanInput(
    SyncMode Mode,
    ConflictPolicy ConflictPolicy,
    IReadOnlyDictionary<string, TreeEntry> Local,
    IReadOnlyDictionary<string, TreeEntry> Remote,
    IReadOnlyDictionary<string, SyncStateEntry> State,
    bool ExactCompare,
    int ExcludedEntries,
    IContentComparer? Comparer = null);
