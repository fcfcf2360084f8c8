/*
 * Turns the captured stdout, stderr and exit code of an `mt status` run into a DriveStatusReport.
 * DriveStatusParser.Parse normalizes line endings, pulls each field out with its own generated
 * regex, and leaves a field null when its line is absent or can't be parsed. Online and
 * WriteProtected come from the status-bit flags rather than from separate lines. Whether the drive
 * is empty is left to MtStatus.IsDriveEmpty, which gets the raw output. Parse keeps no state, so
 * it can be called for any drive at any time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalreLor.Library
{
    /// <summary>
    /// structured view of `mt status` — what `GET /drives[/{id}]` returns instead
    /// of the raw stdout, so consumers don't all re-parse the same free-form text
    /// </summary>
    /// <param name="Flags"><c>ONLINE</c>, <c>WR_PROT</c>, <c>BOT</c>, ... — the
    /// "General status bits" line of the real 'mt 1.33' table</param>
    /// <param name="Empty">null when the drive can't be asked (status failed);
    /// see <see cref="MtStatus.IsDriveEmpty"/></param>
    /// <param name="FileNumber">with BlockNumber, -1 when EOD/BOT
    /// isn't known, same as mtio</param>
    /// <param name="Error">stderr of the status call — usually why the rest is all
    /// unknown; null when clean</param>
    public sealed record DriveStatusReport(
        int DriveId,
        string Device,
        string Context,
        DateTime ObservedUtc,
        int ExitCode,
        bool? Empty,
        bool Online,
        bool WriteProtected,
        int? SoftErrors,
        string? Density,
        long? FileNumber,
        long? BlockNumber,
        IReadOnlyList<string> Flags,
        string? Error);

    /// <summary>
    /// field parsers for `mt status` output
    /// </summary>
    public static partial class DriveStatusParser
    {
        /// <summary>
        /// Never throws on odd output: each field that fails to match stays null (or Flags stays
        /// empty), so a failed status call still yields a report carrying ExitCode and Error.
        /// </summary>
        public static DriveStatusReport Parse(
            int driveId, string device, string context, DateTime observedUtc,
            int exitCode, string stdout, string stderr)
        {
            stdout ??= string.Empty;
            stderr ??= string.Empty;
            // Windows line ends are folded to \n because the status-bits pattern expects the flags
            // on the line right after its header, separated by \n.
            string normalized = stdout.Replace("\r\n", "\n");

            var flagsMatch = StatusBitsRegex().Match(normalized);
            // E.g. a line " BOT ONLINE IM_REP_EN" under the header gives [BOT, ONLINE, IM_REP_EN];
            // empty entries from repeated spaces are dropped and stray whitespace is trimmed.
            string[] flags = flagsMatch.Success
                ? flagsMatch.Groups["flags"].Value
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : Array.Empty<string>();

            // only the first 'Density code' line is used
            string? density = null;
            var densityMatch = DensityRegex().Match(normalized);
            if (densityMatch.Success)
            {
                string code = densityMatch.Groups["code"].Value;
                // "Density code 0x44 (abc)" becomes "0x44 (abc)"; with no parentheses, or empty
                // ones, only the code is kept.
                density = densityMatch.Groups["name"].Success && densityMatch.Groups["name"].Value.Length > 0
                    ? $"{code} ({densityMatch.Groups["name"].Value})"
                    : code;
            }

            long? Number(Match m)
            {
                // A leading sign is allowed so the -1 that file and block numbers use for unknown
                // survives; a missing line or a value too big for long gives null.
                return m.Success && long.TryParse(m.Groups["n"].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long n)
                    ? n : null;
            }

            long? softErrors = Number(SoftErrorsRegex().Match(normalized));
            return new DriveStatusReport(
                driveId,
                device,
                context,
                observedUtc,
                exitCode,
                MtStatus.IsDriveEmpty(exitCode, stdout, stderr),
                Online: flags.Contains("ONLINE"),
                WriteProtected: flags.Contains("WR_PROT"),
                softErrors is { } se ? (int)Math.Min(se, int.MaxValue) : null,
                density,
                Number(FileNumberRegex().Match(normalized)),
                Number(BlockNumberRegex().Match(normalized)),
                flags,
                string.IsNullOrWhiteSpace(stderr) ? null : stderr.Trim());
        }

        [GeneratedRegex(@"General status bits on \([0-9a-fA-F]+\):\s*\n(?<flags>[^\n]*)")]
        private static partial Regex StatusBitsRegex();

        [GeneratedRegex(@"Density code (?<code>0x[0-9a-fA-F]+)(?:\s*\((?<name>[^)]*)\))?")]
        private static partial Regex DensityRegex();

        [GeneratedRegex(@"Soft error count since last status\s*=\s*(?<n>\d+)", RegexOptions.IgnoreCase)]
        private static partial Regex SoftErrorsRegex();

        [GeneratedRegex(@"file number\s*=\s*(?<n>-?\d+)", RegexOptions.IgnoreCase)]
        private static partial Regex FileNumberRegex();

        [GeneratedRegex(@"block number\s*=\s*(?<n>-?\d+)", RegexOptions.IgnoreCase)]
        private static partial Regex BlockNumberRegex();
    }
}
