/*
 * Holds the outcome of a connection test: a success flag, messages for the user, the steps that
 * were run, and an optional suggested fix.
 */
using System.Collections.Generic;

namespace S3BucketClient.Modules.Connections.Contracts;

public sealed record ConnectionTestReport(
    bool Succeeded,
    string Headline,
    string? Detail,
    string? Hint,
    IReadOnlyList<ConnectionTestStep> Steps,
    ConnectionFix? Fix = null,
    string? TechnicalDetails = null);

public sealed record ConnectionFix(string Label, string? Region = null, bool? ForcePathStyle = null);
