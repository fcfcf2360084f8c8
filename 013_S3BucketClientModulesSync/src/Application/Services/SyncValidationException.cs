using System;
using System.Collections.Generic;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Thrown when validation fails.
/// </summary>
public sealed class SyncValidationException : Exception
{
    /// <summary>The individual problems.</summary>
    public IReadOnlyList<string> Problems { get; }
}
