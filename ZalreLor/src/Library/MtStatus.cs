/*
 * Reads the exit code and output of a drive status query to answer two separate questions: whether
 * the drive is empty, and whether its tape is write-protected. Each answer is a nullable bool. The
 * two methods share only the status-bit constant and the marker text, and null means the output
 * did not settle the question.
 */
using System.Globalization;

namespace ZalreLor.Library;

/// <summary>
///     Interprets an <c>mt status</c> result. Empty-drive is detected before any
///     status-bit parsing: an empty drive usually still reports DR_OPEN,
///     WR_PROT and ONLINE, and reading a status bit from it would cry wolf.
/// </summary>
public static class MtStatus
{
    // GMT_WR_PROT is bit 26 of the general status flags. The flags are a RAW
    // hex number, and prefixed as "0x"/"0X" they do not parse.
    private const uint GmtWriteProtect = 0x0400_0000u;

    /// <summary>
    /// This is the text in front of the parenthesised hex flags, and IsWriteProtected looks only
    /// after it for WR_PROT and the flags.
    /// </summary>
    private const string GeneralStatusMarker = "General status bits on (";

    /// <summary>
    ///     True/false when the status can be decided, null when the answer is
    ///     indeterminate. "No medium found" counts as empty whatever the exit code.
    /// </summary>
    public static bool? IsDriveEmpty(int exitCode, string stdout, string stderr)
    {
        // Null streams become empty strings so that the Contains checks below never throw.
        stdout ??= string.Empty;
        stderr ??= string.Empty;

        // This test has to come before the exit-code check, which would otherwise turn a failed
        // run reporting no medium into null.
        if (stderr.Contains("No medium found", StringComparison.OrdinalIgnoreCase) ||
            stdout.Contains("No medium found", StringComparison.OrdinalIgnoreCase))
            return true;

        // An exit code that doesn't mean "answered" — drive busy, bad device,
        // the program itself failed — must not read as an empty drive below.
        if (exitCode != 0) return null;

        // An open door is taken as empty before the position markers are looked at, because the
        // same output can also carry ONLINE or BOT.
        if (stdout.Contains("DR_OPEN", StringComparison.Ordinal)) return true;

        // A cart in the drive reports its tape position ("file number",
        // "block number") or ONLINE/BOT. Without any of that the answer
        // can't be given.
        if (!stdout.Contains("file number", StringComparison.OrdinalIgnoreCase) &&
            !stdout.Contains("block number", StringComparison.OrdinalIgnoreCase) &&
            !stdout.Contains("ONLINE", StringComparison.Ordinal) &&
            !stdout.Contains("BOT", StringComparison.Ordinal))
            return null;

        // Exit code zero, no DR_OPEN, and at least one position marker or ONLINE/BOT means a tape
        // is loaded.
        return false;
    }

    /// <summary>
    ///     Write-protect state read from the general status bits. Returns null
    ///     when it can't be determined from this output.
    /// </summary>
    public static bool? IsWriteProtected(int exitCode, string stdout)
    {
        // A failed run or empty output gives null, not false, so an unknown state is never read as
        // writable.
        if (exitCode != 0 || string.IsNullOrEmpty(stdout)) return null;

        int i = stdout.IndexOf(GeneralStatusMarker, StringComparison.Ordinal);
        if (i < 0) return null;

        // The decoded flag name anywhere after the marker settles the answer without parsing the
        // number.
        if (stdout.IndexOf("WR_PROT", i, StringComparison.Ordinal) >= 0) return true;

        int from = i + GeneralStatusMarker.Length;
        int to = stdout.IndexOf(')', from);
        // The hex text runs from just after the marker to the first closing parenthesis. For
        // example, '(41010000)' parses to 0x41010000, and masking with GmtWriteProtect leaves
        // zero, so the result is false.
        if (to > from && uint.TryParse(stdout.AsSpan(from, to - from),
                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint flags))
            return (flags & GmtWriteProtect) != 0u;

        // A missing closing parenthesis, empty text or non-hex text leaves the answer undecided.
        return null;
    }
}
