/*
 * Keeps startup progress behind one lock and hands out immutable snapshots. Begin resets the run,
 * CacheComplete starts the scan clock, per-drive calls track each tape in flight, and Finishing,
 * Done or Failed close it out. Snapshot and TapeFinished build the same snapshot, with elapsed
 * time and an ETA from average seconds per finished tape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreLor.Diagnostics;

public sealed record StartupProgressSnapshot(
    EStartupPhase Phase,
    long? StartedAtUnix,
    long? FinishedAtUnix,
    double ElapsedSeconds,
    int LibraryTapes,
    int CacheHits,
    int TapesToScan,
    int TapesScanned,
    int TapesSkipped,
    double? EtaSeconds,
    IReadOnlyList<DriveScanProgress> Drives,
    string Error);

public sealed class StartupProgress
{
    /// <summary>
    /// Every timestamp comes from this clock, which defaults to DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly object _lock = new();
    /// <summary>
    /// Drives currently scanning, keyed by drive id; TapeStarted adds entries and TapeFinished or a
    /// closing phase removes them.
    /// </summary>
    private readonly Dictionary<int, DriveState> _drives = new();

    private EStartupPhase _phase = EStartupPhase.Idle;
    private DateTimeOffset? _startedAt;
    /// <summary>
    /// Set at CacheComplete, so the ETA's per-tape average excludes cache reading time.
    /// </summary>
    private DateTimeOffset? _scanStartedAt;
    /// <summary>
    /// Null until Done or Failed; while null, elapsed runs up to the current clock.
    /// </summary>
    private DateTimeOffset? _finishedAt;
    private int _libraryTapes;
    private int _cacheHits;
    private int _tapesToScan;
    private int _tapesScanned;
    private int _tapesSkipped;
    private string? _error;

    public StartupProgress(Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public void Begin()
    {
        lock (_lock)
        {
            _phase = EStartupPhase.ResettingLibrary;
            _startedAt = _now();
            _scanStartedAt = null;
            _finishedAt = null;
            // Zeroes every counter so a repeated Begin starts a fresh run.
            _libraryTapes = _cacheHits = _tapesToScan = _tapesScanned = _tapesSkipped = 0;
            _error = null;
            _drives.Clear();
        }
    }

    public void ReadingCache(int libraryTapes)
    {
        lock (_lock) { _phase = EStartupPhase.ReadingCache; _libraryTapes = libraryTapes; }
    }

    public void CacheComplete(int cacheHits, int tapesToScan)
    {
        lock (_lock)
        {
            _phase = EStartupPhase.ScanningTapes;
            _cacheHits = cacheHits;
            _tapesToScan = tapesToScan;
            _scanStartedAt = _now();
        }
    }

    public void TapeStarted(int driveId, string label)
    {
        // Replaces any earlier entry for this drive, resetting its step timer and index counts.
        lock (_lock) { _drives[driveId] = new DriveState(label, "loading and mounting", _now()); }
    }

    public void SetStep(int driveId, string step)
    {
        lock (_lock)
        {
            // Calls for a drive with no TapeStarted entry are silently ignored.
            if (_drives.TryGetValue(driveId, out var d))
            {
                d.Step = step;
                d.StepStartedAt = _now();
            }
        }
    }

    public void SetIdxProgress(int driveId, int read, int total)
    {
        lock (_lock)
        {
            if (_drives.TryGetValue(driveId, out var d))
            {
                d.IdxRead = read;
                d.IdxTotal = total;
            }
        }
    }

    /// <summary>Marks a tape scan finished and returns a snapshot computed under the same lock.</summary>
    public StartupProgressSnapshot TapeFinished(int driveId, bool skipped)
    {
        lock (_lock)
        {
            _drives.Remove(driveId);
            // Skipped tapes also count as scanned, so TapesSkipped is a subset of TapesScanned.
            _tapesScanned++;
            if (skipped) _tapesSkipped++;
            // Built under the same lock, so the returned counts reflect exactly this finish.
            return snapshotNoLock();
        }
    }

    public void Finishing()
    {
        // Leaves _finishedAt unset, so elapsed keeps growing until Done or Failed.
        lock (_lock) { _phase = EStartupPhase.Finishing; _drives.Clear(); }
    }

    public void Done()
    {
        lock (_lock) { _phase = EStartupPhase.Done; _finishedAt = _now(); _drives.Clear(); }
    }

    public void Failed(string error)
    {
        lock (_lock)
        {
            _phase = EStartupPhase.Failed;
            _finishedAt = _now();
            _error = error;
            _drives.Clear();
        }
    }

    public StartupProgressSnapshot Snapshot()
    {
        lock (_lock) return snapshotNoLock();
    }

    private StartupProgressSnapshot snapshotNoLock()
    {
        var now = _now();
        // After Done or Failed, elapsed freezes at the finish time.
        var end = _finishedAt ?? now;
        var elapsed = _startedAt is { } start ? (end - start).TotalSeconds : 0d;

        // ETA only meaningful once at least one tape has been measured
        double? eta = null;
        if (_phase == EStartupPhase.ScanningTapes && _scanStartedAt is { } scanStart && _tapesScanned > 0)
        {
            // Example: 4 tapes finished 200 s after CacheComplete with 10 to scan gives 50 s per
            // tape and an ETA of 6 × 50 = 300 s.
            var perTape = (now - scanStart).TotalSeconds / _tapesScanned;
            // Math.Max holds the ETA at zero if more tapes finish than were planned.
            eta = Math.Max(0, _tapesToScan - _tapesScanned) * perTape;
        }

        // Sorted by drive id; StepSeconds is the time since that drive's last TapeStarted or
        // SetStep.
        var drives = _drives
            .OrderBy(kv => kv.Key)
            .Select(kv => new DriveScanProgress(kv.Key, kv.Value.Label, kv.Value.Step,
                kv.Value.IdxRead, kv.Value.IdxTotal, (now - kv.Value.StepStartedAt).TotalSeconds))
            .ToList();

        return new StartupProgressSnapshot(_phase, _startedAt?.ToUnixTimeSeconds(),
            _finishedAt?.ToUnixTimeSeconds(), elapsed, _libraryTapes, _cacheHits, _tapesToScan,
            _tapesScanned, _tapesSkipped, eta, drives, _error);
    }

    private sealed class DriveState
    {
        public DriveState(string label, string step, DateTimeOffset stepStartedAt)
        {
            Label = label;
            Step = step;
            StepStartedAt = stepStartedAt;
        }

        public string Label { get; }
        public string Step { get; set; }
        public DateTimeOffset StepStartedAt { get; set; }
        public int IdxRead { get; set; }
        public int IdxTotal { get; set; }
    }
}
