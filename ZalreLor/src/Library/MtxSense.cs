/*
 * Pulls the SCSI additional sense code and qualifier out of a changer error text as hex numbers,
 * then uses that pair to recognise the removal-prevented refusal.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalreLor.Library;

public static partial class MtxSense
{
    /// <summary>
    /// Takes one or two hex digits after the label, and \b rejects longer runs, so '= 53' matches
    /// but '= 530' does not.
    /// </summary>
    [GeneratedRegex(@"Additional Sense Code\s*=\s*(?<v>[0-9A-Fa-f]{1,2})\b")]
    private static partial Regex ascRegex();

    [GeneratedRegex(@"Additional Sense Qualifier\s*=\s*(?<v>[0-9A-Fa-f]{1,2})\b")]
    private static partial Regex ascqRegex();

    public static (int Asc, int Ascq)? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        Match a = ascRegex().Match(text);
        Match q = ascqRegex().Match(text);
        // Both values must be found or the result is null, and IsMediumRemovalPrevented then gives
        // false.
        return a.Success && q.Success
            ? (int.Parse(a.Groups["v"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
               int.Parse(q.Groups["v"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            : null;
    }

    // ASC 53h with ASCQ 02h or 03h — the SCSI "medium removal prevented"
    // refusal a mid-backup eject runs into.
    public static bool IsMediumRemovalPrevented(string? text)
        => Parse(text) is (0x53, 0x02 or 0x03);
}
