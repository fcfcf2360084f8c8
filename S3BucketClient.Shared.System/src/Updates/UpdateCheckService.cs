using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace S3BucketClient.Shared.System.Updates;

/// <summary>The outcome of an update check; <see cref="LatestVersion"/> carries no leading "v".</summary>
public sealed record UpdateCheckResult(bool IsUpdateAvailable, string CurrentVersion, string? LatestVersion, string? DownloadUrl);

/// <summary>
/// Asks the update feed (configuration key <c>Updates:FeedUrl</c>) for the latest release. The feed is JSON:
/// <c>{"version":"1.4.0","downloadUrl":"https://…"}</c>. An update is available when its version is higher than this
/// program's. A missing URL, an unreachable feed or an unreadable answer throws.
/// </summary>
public sealed class UpdateCheckService(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<UpdateCheckService> logger)
{
    public const string FeedUrlKey = "Updates:FeedUrl";

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        var feedUrl = configuration[FeedUrlKey];
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            throw new InvalidOperationException($"No update feed is configured ({FeedUrlKey}).");
        }

        var currentVersion = CurrentVersion();
        using var client = httpClientFactory.CreateClient();
        UpdateFeed? feed;
        try
        {
            feed = await client.GetFromJsonAsync<UpdateFeed>(feedUrl, ct).ConfigureAwait(false);
        }
        catch (global::System.Text.Json.JsonException exception)
        {
            throw new InvalidDataException($"The update feed {feedUrl} is not readable.", exception);
        }

        var latestVersion = feed?.Version?.Trim().TrimStart('v', 'V');
        if (latestVersion is null || !TryParse(latestVersion, out var latest) || string.IsNullOrWhiteSpace(feed!.DownloadUrl))
        {
            throw new InvalidDataException($"The update feed {feedUrl} names no valid version and download address.");
        }

        var isUpdateAvailable = latest > (TryParse(currentVersion, out var current) ? current : new Version(0, 0));
        logger.LogInformation("Update check: running {Current}, latest {Latest}.", currentVersion, latestVersion);
        return new UpdateCheckResult(isUpdateAvailable, currentVersion, latestVersion, feed.DownloadUrl);
    }

    /// <summary>The entry assembly's informational version without the "+commit" suffix.</summary>
    private static string CurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        var version = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly?.GetName().Version?.ToString()
                      ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }

    /// <summary>Parses the numeric part; a pre-release suffix ("-beta") is ignored.</summary>
    private static bool TryParse(string text, out Version version)
    {
        var dash = text.IndexOf('-');
        return Version.TryParse(dash < 0 ? text : text[..dash], out version!);
    }

    private sealed record UpdateFeed(string? Version, string? DownloadUrl);
}
