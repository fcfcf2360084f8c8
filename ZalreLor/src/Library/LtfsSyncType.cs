/*
 * Validates the sync_type option passed to ltfs and rewrites accepted values to one canonical
 * spelling. TryNormalize returns true for an accepted or empty value and false with a message in
 * error for anything else. It may also attach a non-fatal warning when the chosen period exceeds
 * DefaultPeriodMinutes.
 */
using System.Globalization;

namespace ZalreLor.Library
{
    /// <summary>
    /// the `ltfs -o sync_type=` value that decides when the tape's index is written:
    /// <c>close</c> (write the index when a file is closed) or
    /// <c>time@N</c> (write it every N minutes, so a crash loses at most N
    /// minutes of acknowledged writes)
    /// </summary>
    public static class LtfsSyncType
    {
        /// <summary>upstream ltfs's own periodic-index default</summary>
        public const int DefaultPeriodMinutes = 5;

        /// <summary>upstream libltfs rejects periods over 24h</summary>
        public const int MaxPeriodMinutes = 1440;

        /// <summary>
        /// parses the wire value into a canonical form: <c>close</c>, or
        /// <c>time@N</c> for 1 ≤ N ≤ <see cref="MaxPeriodMinutes"/> (lowercased,
        /// whitespace trimmed); empty/whitespace → <c>normalized</c> null,
        /// no error. <c>unmount</c> is refused with a reason: the index would
        /// only be written when the tape is unloaded.
        /// <paramref name="warning"/> carries a soft observation (a time@N
        /// longer than the default period — crash exposure window)
        /// </summary>
        public static bool TryNormalize(string? value, out string? normalized, out string? error, out string? warning)
        {
            normalized = null;
            error = null;
            warning = null;

            // Empty input is accepted with all three outputs null, so no sync_type is produced.
            if (string.IsNullOrWhiteSpace(value))
                return true;

            // Matching is case-insensitive: " CLOSE " normalizes to "close".
            string v = value.Trim().ToLowerInvariant();

            if (v == "close")
            {
                normalized = v;
                return true;
            }

            if (v == "unmount")
            {
                error = "sync_type=unmount is refused: the LTFS index would only be written when the tape is "
                    + "unloaded, so files acknowledged as written could be lost on a crash";
                return false;
            }

            // NumberStyles.None rejects signs and inner whitespace, so "time@+5" and "time@ 5"
            // fail; "time@0" and "time@1441" fail the range check.
            if (v.StartsWith("time@", StringComparison.Ordinal)
                && int.TryParse(v.AsSpan("time@".Length), NumberStyles.None, CultureInfo.InvariantCulture, out int n)
                && n is >= 1 and <= MaxPeriodMinutes)
            {
                // Rebuilt from the parsed number, so "time@007" becomes "time@7"; "time@30" is
                // accepted with a warning, "time@5" without one.
                normalized = "time@" + n;
                if (n > DefaultPeriodMinutes)
                {
                    warning = $"sync_type={normalized} writes the LTFS index less often than the default (time@{DefaultPeriodMinutes}) "
                        + $"— up to {n} minutes of written files could be unreachable after a crash";
                }
                return true;
            }

            // Quotes the caller's original, untrimmed value so the message shows exactly what was
            // sent.
            error = $"unsupported ltfsSyncType '{value}' (expected \"close\" or \"time@N\" " +
                $"with 1 ≤ N ≤ {MaxPeriodMinutes})";
            return false;
        }
    }
}
