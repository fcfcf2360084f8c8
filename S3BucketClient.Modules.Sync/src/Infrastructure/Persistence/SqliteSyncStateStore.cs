/*
 * Keeps per-job sync state in a SQLite file with one entries row per path, keyed by that path.
 * Open creates the folder and opens a pooled connection; the first time it sees a job in this
 * process, it switches the file to WAL and creates the table. LoadAsync reads every row into a
 * dictionary, while UpsertAsync and RemoveAsync each apply a batch inside one transaction. A load
 * that fails with a corrupt or not-a-database error renames the file and returns empty state. All
 * work runs synchronously, and each method returns an already completed task.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Infrastructure.Persistence;

/// <summary>
/// Sync state kept per job in a SQLite database, so a batch upserts or removes only the
/// entries it touched. A corrupt database is set aside and the job starts from empty state.
/// </summary>
public sealed class SqliteSyncStateStore : ISyncStateStore
{
    private const int SchemaVersion = 1;
    /// <summary>
    /// SQLite primary result codes SQLITE_CORRUPT and SQLITE_NOTADB.
    /// </summary>
    private const int CorruptCode = 11;
    private const int NotADatabaseCode = 26;

    private readonly string _directory;
    /// <summary>
    /// Jobs whose schema setup has run in this process. Clearing or corruption removes a job from
    /// it, so the next Open runs setup again.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _initialized = new();
    /// <summary>
    /// One lock for all jobs, so two threads opening the same new job do not both run setup.
    /// </summary>
    private readonly Lock _initializeLock = new();

    public SqliteSyncStateStore(string directory)
    {
        _directory = directory;
    }

    public Task<Dictionary<string, SyncStateEntry>> LoadAsync(Guid jobId, CancellationToken cancellationToken)
    {
        try
        {
            return Task.FromResult(Read(jobId));
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode is CorruptCode or NotADatabaseCode)
        {
            // A corrupt database must not block the job forever; set it aside and start from empty state.
            MoveCorruptAside(jobId);
            return Task.FromResult(new Dictionary<string, SyncStateEntry>(StringComparer.Ordinal));
        }
    }

    public Task UpsertAsync(Guid jobId, IReadOnlyCollection<SyncStateEntry> entries, CancellationToken cancellationToken)
    {
        // An empty batch returns before Open, so it never creates a database file.
        if (entries.Count == 0)
        {
            return Task.CompletedTask;
        }

        using var connection = Open(jobId);
        // The whole batch commits at once. If any statement throws, disposing the uncommitted
        // transaction rolls every row back.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO entries(path, is_dir, local_size, local_mtime, remote_token, remote_size) " +
            "VALUES($path, $dir, $size, $mtime, $token, $remoteSize) " +
            "ON CONFLICT(path) DO UPDATE SET is_dir=excluded.is_dir, local_size=excluded.local_size, " +
            "local_mtime=excluded.local_mtime, remote_token=excluded.remote_token, remote_size=excluded.remote_size";
        var path = command.Parameters.Add("$path", SqliteType.Text);
        var dir = command.Parameters.Add("$dir", SqliteType.Integer);
        var size = command.Parameters.Add("$size", SqliteType.Integer);
        var mtime = command.Parameters.Add("$mtime", SqliteType.Integer);
        var token = command.Parameters.Add("$token", SqliteType.Text);
        var remoteSize = command.Parameters.Add("$remoteSize", SqliteType.Integer);
        foreach (var entry in entries)
        {
            path.Value = entry.Path;
            dir.Value = entry.IsDirectory ? 1 : 0;
            size.Value = entry.LocalSize;
            mtime.Value = entry.LocalModifiedTicks;
            // A missing remote token is stored as SQL NULL, and Read turns it back into null.
            token.Value = entry.RemoteToken ?? (object)DBNull.Value;
            remoteSize.Value = entry.RemoteSize;
            // The same command runs once per entry, with only its parameter values swapped.
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.CompletedTask;
    }

    public Task RemoveAsync(Guid jobId, IReadOnlyCollection<string> paths, CancellationToken cancellationToken)
    {
        if (paths.Count == 0)
        {
            return Task.CompletedTask;
        }

        using var connection = Open(jobId);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM entries WHERE path = $path";
        var path = command.Parameters.Add("$path", SqliteType.Text);
        foreach (var entryPath in paths)
        {
            path.Value = entryPath;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.CompletedTask;
    }

    public Task ClearAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // Release pooled descriptors before deleting the database files.
        SqliteConnection.ClearAllPools();
        // Forgetting setup makes the next Open create the table again in the new empty file.
        _initialized.TryRemove(jobId, out _);
        var file = FileFor(jobId);
        // WAL mode keeps -wal and -shm files beside the database, so all three are deleted.
        foreach (var candidate in new[] { file, file + "-wal", file + "-shm" })
        {
            if (File.Exists(candidate))
            {
                File.Delete(candidate);
            }
        }

        return Task.CompletedTask;
    }

    private Dictionary<string, SyncStateEntry> Read(Guid jobId)
    {
        var entries = new Dictionary<string, SyncStateEntry>(StringComparer.Ordinal);
        // Checked first because Open would create an empty database for a job that has none.
        if (!File.Exists(FileFor(jobId)))
        {
            return entries;
        }

        using var connection = Open(jobId);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT path, is_dir, local_size, local_mtime, remote_token, remote_size FROM entries";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var path = reader.GetString(0);
            // Path is the primary key, so each dictionary key is set once.
            entries[path] = new SyncStateEntry(
                path,
                reader.GetInt64(1) != 0,
                reader.GetInt64(2),
                reader.GetInt64(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetInt64(5));
        }

        return entries;
    }

    private SqliteConnection Open(Guid jobId)
    {
        Directory.CreateDirectory(_directory);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = FileFor(jobId),
            Pooling = true,
            DefaultTimeout = 60
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            using (var pragmas = connection.CreateCommand())
            {
                // synchronous=normal is safe under WAL and much faster per commit than full.
                pragmas.CommandText = "PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=60000;";
                pragmas.ExecuteNonQuery();
            }

            // Checked outside the lock and again inside it, so the common already-set-up case
            // takes no lock.
            if (!_initialized.ContainsKey(jobId))
            {
                lock (_initializeLock)
                {
                    if (!_initialized.ContainsKey(jobId))
                    {
                        using var setup = connection.CreateCommand();
                        // journal_mode=WAL persists in the file, CREATE IF NOT EXISTS leaves an
                        // existing table alone, and user_version records schema 1. Running this
                        // again after a restart therefore leaves existing rows untouched.
                        setup.CommandText =
                            "PRAGMA journal_mode=WAL;" +
                            "CREATE TABLE IF NOT EXISTS entries(" +
                            "path TEXT NOT NULL PRIMARY KEY, is_dir INTEGER NOT NULL, local_size INTEGER NOT NULL, " +
                            "local_mtime INTEGER NOT NULL, remote_token TEXT NULL, remote_size INTEGER NOT NULL) WITHOUT ROWID;" +
                            $"PRAGMA user_version={SchemaVersion};";
                        setup.ExecuteNonQuery();
                        _initialized[jobId] = true;
                    }
                }
            }

            return connection;
        }
        catch
        {
            // A failed open or setup disposes the connection before rethrowing, since the caller
            // never receives it.
            connection.Dispose();
            throw;
        }
    }

    private void MoveCorruptAside(Guid jobId)
    {
        // Pools are cleared first so that no pooled connection still holds the file being renamed.
        SqliteConnection.ClearAllPools();
        _initialized.TryRemove(jobId, out _);
        var file = FileFor(jobId);
        if (File.Exists(file))
        {
            // The renamed copy gets a UTC timestamp suffix down to the second, so a second failure
            // in the same second overwrites that copy.
            File.Move(file, $"{file}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}", overwrite: true);
        }
    }

    private string FileFor(Guid jobId) => Path.Combine(_directory, jobId.ToString("N") + ".state.db");
}
