/*
 * After a cartridge is mounted, CheckAfterLoad reads every LTFS health attribute through a
 * replaceable reader, lets LtfsHealthAttributes.Evaluate turn the values into a health record, and
 * stores it per tape label, replacing the earlier one. Problems are logged as warnings and pushed
 * into the recent-error buffer only when they differ from the previous record for that label, so
 * reloading a tape with the same problems adds no new entry. Snapshot hands out a copy of the
 * per-label map. The error buffer is guarded by its own lock, while the map relies on the
 * concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NLog;
using ZalreLor.Library;

namespace ZalreLor.Diagnostics;

/// <summary>
/// Bookkeeping for the tape-library HealthCheck feature:
/// per-slot LTFS health (read from xattrs after mount) and a ring buffer of
/// recent errors. Thread-safe; one instance lives as long as the daemon.
/// </summary>
public sealed class TapeHealthMonitor
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Upper bound for _recentErrors: RecordError trims after each add, so outside the lock the
    /// list never holds more than this.
    /// </summary>
    public const int MaxRecentErrors = 100;

    /// <summary>
    /// Called as (mountPath, attribute name); a reader passed to the constructor replaces the real
    /// xattr read, and SafeRead turns any exception it throws into null.
    /// </summary>
    private readonly Func<string, string, string?> _readAttribute;
    private readonly ConcurrentDictionary<string, LtfsMediaHealth> _byLabel = new(StringComparer.Ordinal);
    /// <summary>
    /// Oldest entry at the head, newest at the tail; only touched while holding _errorsLock.
    /// </summary>
    private readonly LinkedList<HealthError> _recentErrors = new();
    private readonly object _errorsLock = new();

    public TapeHealthMonitor(Func<string, string, string?>? readAttribute = null)
    {
        _readAttribute = readAttribute ?? ReadLtfsAttribute;
    }

    /// <summary>Read one LTFS xattr; null when it can't be read.</summary>
    /// <remarks>
    /// Reading a *custom* attribute goes through <c>trusted.*</c> on the
    /// kernel side — a process without CAP_SYS_ADMIN gets EOPNOTSUPP even
    /// when the attribute is set. <c>user.*</c> is not covered by that
    /// remapping (confirmed by test: readable without elevation), so
    /// <c>user.*</c> wins and the raw name is the fallback.
    /// </remarks>
    public static string? ReadLtfsAttribute(string mountPath, string name)
    {
        return LtfsXattr.TryGet(mountPath, "user." + name) ?? LtfsXattr.TryGet(mountPath, name);
    }

    /// <summary>
    /// Called right after a cartridge has been loaded and <b>mounted</b>:
    /// reads the LTFS health attributes from the mounted filesystem, stores
    /// the result and logs found problems. Returns null for special tapes
    /// (they are never mounted) or when attributes can't be read at all.
    /// </summary>
    public LtfsMediaHealth? CheckAfterLoad(LibrarySlot? slot, string? mountPath)
    {
        var label = slot?.Label;
        // Special tapes, empty labels and a missing mount path return early and leave the stored
        // state untouched.
        if (slot == null || slot.IsSpecialTape || string.IsNullOrEmpty(label) || string.IsNullOrEmpty(mountPath)) {
            return null;
        }

        try {
            var raw = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var name in LtfsHealthAttributes.All) {
                raw[name] = SafeRead(mountPath, name);
            }

            var health = LtfsHealthAttributes.Evaluate(label, raw, DateTime.UtcNow);
            // The earlier record has to be read before the overwrite on the next line, or the
            // comparison below would compare the new record with itself.
            _byLabel.TryGetValue(label, out var previous);
            _byLabel[label] = health;

            if (health.Problems.Count > 0) {
                // SequenceEqual also compares order, so the same problems in a different order
                // count as a change and are warned about and recorded again.
                if (previous == null || !previous.Problems.SequenceEqual(health.Problems)) {
                    Log.Warn("Tape health: {Label} — {Severity}: {Problems} (storageAlert={Alert})",
                        label, health.Severity, string.Join("; ", health.Problems), health.StorageAlertRaw);
                    RecordError("ltfs-health", label, null, $"{health.Severity}: {string.Join("; ", health.Problems)}");
                } else {
                    Log.Info("Tape health: {Label} — unchanged {Severity}: {Problems}",
                        label, health.Severity, string.Join("; ", health.Problems));
                }
            } else if (!health.AttributesAvailable) {
                Log.Debug("Tape health: {Label} — LTFS health attributes not available at {Path}", label, mountPath);
            } else if (previous is { Problems.Count: > 0 }) {
                Log.Info("Tape health: {Label} — no problems reported any more", label);
            }

            return health;
        } catch (Exception ex) {
            // Failures of single attributes never get here, because SafeRead already turned them
            // into null; this catches failures from Evaluate or the bookkeeping after it.
            Log.Debug(ex, "Tape health: reading health attributes of {Label} at {Path} failed", label, mountPath);
            return null;
        }
    }

    private string? SafeRead(string mountPath, string name)
    {
        try {
            return _readAttribute(mountPath, name);
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>Snapshot of the current health state, keyed by tape label (ordinal).</summary>
    public IReadOnlyDictionary<string, LtfsMediaHealth> Snapshot()
    {
        // A point-in-time copy, so later CheckAfterLoad calls don't change what the caller holds;
        // the health records themselves are shared, not copied.
        return new Dictionary<string, LtfsMediaHealth>(_byLabel, StringComparer.Ordinal);
    }

    // ---- error ring buffer ------------------------------------------------

    /// <summary>
    /// Record an error in the bounded buffer (oldest entries are discarded
    /// beyond <see cref="MaxRecentErrors"/>).
    /// </summary>
    public void RecordError(string source, string? tape, int? driveId, string message)
    {
        lock (_errorsLock) {
            _recentErrors.AddLast(new HealthError(DateTime.UtcNow, source, tape, driveId, message));
            // Example: with 100 entries stored, adding the 101st removes the single oldest one.
            while (_recentErrors.Count > MaxRecentErrors) {
                _recentErrors.RemoveFirst();
            }
        }
    }

    /// <summary>Recent errors, newest first.</summary>
    public IReadOnlyList<HealthError> RecentErrors()
    {
        lock (_errorsLock) {
            // ToList runs inside the lock, so the caller gets an independent newest-first list
            // even while other threads keep recording.
            return _recentErrors.Reverse().ToList();
        }
    }
}
