using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>Models the sync engine result.</summary>
/// <param name="Outcome">The outcome.</param>
/// <param name="Plan">The plan.</param>
/// <param name="Execution">The execution.</param>
/// <param name="Message">The message.</param>
public sealed record EngineResult(
    SyncRunOutcome Outcome, SyncPlan Plan, SyncExecutionResult? Execution, string? Message);

/// <summary>
/// The deletion decision carried from review into a run: which deletions were approved, and
/// which planned entries the user left unchecked.
/// </summary>
/// <param name="ApproveDeletions">Whether the user approved deletions.</param>
/// <param name="Plan">The plan.</param>
/// <param name="SkippedIds">The skipped ids.</param>
/// <param name="SkippedKeys">The skipped keys.</param>
public sealed record SyncRunRequest(
    bool ApproveDeletions,
    SyncPlan? Plan = null,
    IReadOnlySet<int>? SkippedIds = null,
    IReadOnlySet<string>? SkippedKeys = null);
