/*
 * Health error entry with UTC time, source, optional tape and drive.
 */
using System;

namespace ZalreLor.Diagnostics;

public sealed record HealthError(DateTime TimeUtc, string Source, string? Tape, int? DriveId, string Message);
