/*
 * Carries validation problems as a list and joins them with newlines into the exception message.
 */
using System;
using System.Collections.Generic;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Thrown when validation fails.
/// </summary>
public sealed class SyncValidationException : Exception
{
    /// <summary>
    /// The sequence is enumerated once into a new list, so the message and Problems come from the
    /// same snapshot.
    /// </summary>
    public SyncValidationException(IEnumerable<string> problems)
        : this([.. problems])
    {
    }

    private SyncValidationException(List<string> problems)
        : base(string.Join(Environment.NewLine, problems))
    {
        Problems = problems;
    }

    /// <summary>The individual problems.</summary>
    public IReadOnlyList<string> Problems { get; }
}
