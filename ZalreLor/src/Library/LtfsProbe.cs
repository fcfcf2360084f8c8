/*
 * Decides from a probe's captured stdout and stderr whether a loaded tape is LTFS, foreign, blank
 * or unreadable. It checks the signals in a fixed order, so stronger evidence wins. Access-failure
 * text in stderr outranks any record count, and a missing record count counts as unreadable rather
 * than blank.
 */
using System.Text.RegularExpressions;

namespace ZalreLor.Library
{
    /// <summary>
    /// classifies a tape by what the probe run shows
    /// (pure function, so it is unit-testable without a drive):
    /// - a LTFS label in stdout → an LTFS tape
    /// - stderr saying the medium couldn't be read → unreadable (don't guess: maybe it's LTFS)
    /// - stderr shows records were really read (blocksize sniffing), or stdout carries
    ///   anything at all → Foreign
    /// - stderr reports no records read and stdout is empty → Blank
    /// - no record count in stderr → unreadable
    /// </summary>
    public static partial class LtfsProbe
    {
        /// <summary>
        /// Matched case-insensitively as substrings anywhere in stderr; any hit means the tape was
        /// never actually read.
        /// </summary>
        private static readonly string[] AccessFailureMarkers =
        [
            "No medium found",
            "Device or resource busy",
            "failed to open",
            "cannot open",
            "Permission denied",
            "No such file or directory",
            "No such device"
        ];
        public static ETapeMediumKind Classify(string stdout, string stderr)
        {
            stdout ??= string.Empty;
            stderr ??= string.Empty;

            // Checked first: an LTFS label on stdout settles the case even when stderr also
            // carries errors.
            if (stdout.Contains("LTFS", StringComparison.OrdinalIgnoreCase)) return ETapeMediumKind.Ltfs;

            if (AccessFailureMarkers.Any(m => stderr.Contains(m, StringComparison.OrdinalIgnoreCase)))
                return ETapeMediumKind.Unreadable;

            // Reached only when no access failure matched, so this error is taken as evidence of
            // data on the tape.
            if (stderr.Contains("Cannot allocate memory", StringComparison.OrdinalIgnoreCase))
                return ETapeMediumKind.Foreign;

            Match m = RecordsInRegex().Match(stderr);
            if (!m.Success)
                return ETapeMediumKind.Unreadable;

            // E.g. "521+0 records in" gives 521 → Foreign; "0+0 records in" with empty stdout →
            // Blank. Only the first match in stderr is counted.
            long records = long.Parse(m.Groups["full"].Value) + long.Parse(m.Groups["partial"].Value);
            return records > 0 || stdout.Length > 0 ? ETapeMediumKind.Foreign : ETapeMediumKind.Blank;
        }

        /// <summary>
        /// "521+0 records in" / "0+0 records in" — stdio counts, reported even for device reads;
        /// (fusermount/ltfs stderr lines never contain "records in", so this doesn't clash)
        /// </summary>
        [GeneratedRegex(@"(?<full>\d+)\+(?<partial>\d+) records in")]
        private static partial Regex RecordsInRegex();
    }
}
