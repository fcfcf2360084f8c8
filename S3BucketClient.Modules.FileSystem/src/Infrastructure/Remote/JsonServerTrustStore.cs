/*
 * Keeps trusted server identities as entries of kind, host, port, algorithm and fingerprint, read
 * from a JSON file once and then served from memory. Check sorts a presented identity into
 * unknown, trusted or changed against that list, and TrustAsync adds a new identity and persists
 * the whole list through an atomic file store. Both work under one lock, and an identity already
 * stored with another fingerprint cannot be overwritten through TrustAsync.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Resources;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>
/// Remembers which servers the user has chosen to trust, as one fingerprint per host and
/// port in a JSON file.
/// </summary>
public sealed class JsonServerTrustStore : IServerTrustStore
{
    /// <summary>
    /// Camel-case property names and enum strings, used by Load when reading the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly Lock _lock = new();
    private readonly string _filePath;
    private readonly TimeProvider _timeProvider;
    private readonly AtomicJsonFileStore<KnownServersFile> _store;
    /// <summary>
    /// In-memory copy filled on the first Load and shared by every later call; TrustAsync adds to
    /// it directly, so Check sees a new entry before the write completes.
    /// </summary>
    private List<KnownServer>? _servers;

    public JsonServerTrustStore(string filePath, TimeProvider timeProvider)
    {
        _filePath = filePath;
        _timeProvider = timeProvider;
        _store = new AtomicJsonFileStore<KnownServersFile>(filePath, () => new KnownServersFile());
    }

    public ServerTrustCheck Check(ServerIdentity identity)
    {
        using var @lock = _lock.EnterScope();
        // Host compares case-insensitively, so a host typed in capitals matches the lowercase
        // entry TrustAsync stored for the same kind and port.
        var candidates = Load().Where(server => Matches(server, identity)).ToList();
        if (candidates.Count == 0)
        {
            return new ServerTrustCheck(ServerTrustState.Unknown, null);
        }

        var same = candidates.FirstOrDefault(server =>
            string.Equals(server.Algorithm, identity.Algorithm, StringComparison.Ordinal)
            && string.Equals(server.Fingerprint, identity.Fingerprint, StringComparison.Ordinal));
        // Trusted needs algorithm and fingerprint both equal; otherwise the first matching entry
        // is returned as the known identity of a Changed result.
        return same is not null
            ? new ServerTrustCheck(ServerTrustState.Trusted, same)
            : new ServerTrustCheck(ServerTrustState.Changed, candidates[0]);
    }

    public async Task TrustAsync(ServerIdentity identity, CancellationToken cancellationToken)
    {
        KnownServersFile file;
        using (var @lock = _lock.EnterScope())
        {
            var servers = Load();
            // Unlike Check, this compares the fingerprint only, not the algorithm.
            if (servers.Any(server => Matches(server, identity) && server.Fingerprint != identity.Fingerprint))
            {
                // A changed identity is never replaced by the ordinary trust path.
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Strings.TrustChangedNotReplaced, identity.HostAndPort));
            }

            // Trusting an identity already stored adds nothing but still rewrites the file.
            if (!servers.Any(server => Matches(server, identity) && server.Fingerprint == identity.Fingerprint))
            {
                servers.Add(new KnownServer(
                    identity.Kind,
                    identity.Host.ToLowerInvariant(),
                    identity.Port,
                    identity.Algorithm,
                    identity.Fingerprint,
                    _timeProvider.GetUtcNow()));
            }

            // Copies the list inside the lock so the write outside it serialises a list that later
            // additions cannot alter.
            file = new KnownServersFile { Servers = servers.ToList() };
        }

        // Runs after the lock is released, since an await cannot sit inside a Lock scope.
        await _store.WriteAsync(file, cancellationToken);
    }

    private static bool Matches(KnownServer server, ServerIdentity identity) =>
        server.Kind == identity.Kind
        && server.Port == identity.Port
        && string.Equals(server.Host, identity.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only JsonException is swallowed; I/O errors from reading reach the caller, and a file
    /// holding JSON null loads as an empty list.
    /// </summary>
    private List<KnownServer> Load()
    {
        if (_servers is not null)
        {
            return _servers;
        }

        try
        {
            if (File.Exists(_filePath))
            {
                var decoded = JsonSerializer.Deserialize<KnownServersFile>(File.ReadAllText(_filePath), JsonOptions);
                _servers = decoded?.Servers ?? [];
                return _servers;
            }
        }
        catch (JsonException)
        {
            // Unreadable JSON is treated as "no memory": the next trust writes a fresh file.
        }

        _servers = [];
        return _servers;
    }

    public sealed class KnownServersFile
    {
        public int SchemaVersion { get; set; } = 1;

        public List<KnownServer> Servers { get; set; } = [];
    }
}
