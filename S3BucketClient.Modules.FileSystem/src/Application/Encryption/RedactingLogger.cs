using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>
/// Logger for encrypted connections: every placeholder of a message is redacted except counts and
/// sizes, so names and paths stay out of the log; an exception adds only its type name.
/// </summary>
public sealed partial class RedactingLogger<T>(ILogger<T> inner) : ILogger<T>
{
    public const string Redacted = "[encrypted]";

    /// <summary>
    /// Scopes are dropped, since their state could carry names past the redaction.
    /// </summary>
    public System.IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, System.Exception? exception,
        System.Func<TState, System.Exception?, string> formatter)
    {
        if (!inner.IsEnabled(logLevel))
            return;

        var values = state as System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, object?>>
            ?? System.Array.Empty<System.Collections.Generic.KeyValuePair<string, object?>>();
        // Without a template, as for state not given as key/value pairs, the whole message becomes
        // Redacted.
        var template = values.FirstOrDefault(pair => pair.Key == "{OriginalFormat}").Value as string;

        // Counts and sizes are no secret: keep them, next to the exception's type name
        var message = template is null
            ? Redacted
            : Placeholder().Replace(template, match => IsCount(match.Value) ? Value(values, match.Value) : Redacted);

        if (exception is not null)
            message += " (" + exception.GetType().Name + ")";

        // Passing null as exception keeps its message and stack trace, which can hold paths, out
        // of the inner logger.
        inner.Log(logLevel, eventId, message, null, static (text, _) => text);
    }

    /// <summary>
    /// Ordinal and case-sensitive: "{count}" is redacted.
    /// </summary>
    private static bool IsCount(string placeholder) => placeholder.Contains("Count", System.StringComparison.Ordinal)
        || placeholder.Contains("Size", System.StringComparison.Ordinal);

    private static string Value(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, object?>> values, string placeholder)
    {
        // "{FileSize:N0}" gives the key "FileSize"; format and alignment are not applied, and a
        // missing value prints empty.
        var name = placeholder.Trim('{', '}').Split(':', ',')[0];
        return values.FirstOrDefault(pair => pair.Key == name).Value?.ToString() ?? "";
    }

    [GeneratedRegex(@"\{[^{}]+\}")]
    private static partial Regex Placeholder();
}
