namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>One checklist line of a connection test result.</summary>
/// <param name="Title">Short label (DNS, TLS handshake, authentication, ...).</param>
/// <param name="Status">Outcome of this step.</param>
/// <param name="Detail">Human-readable explanation or remediation hint.</param>
public sealed record ConnectionTestStep(string Title, ConnectionTestStatus Status, string? Detail = null);
