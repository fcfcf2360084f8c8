/*
 * Parses and builds SF resource file names. TryParse accepts only the exact anchored pattern and
 * lower-cases the creator UUID and extension. Format lower-cases only the creator ID and zero-pads
 * the ID to ten digits.
 */
using System.Text.RegularExpressions;
namespace ZalreLor.Copies;

/// <summary>
/// Nazwa zasobu fragmentu Storage Framework (SF):
/// {creator_uuid}_{tag}_{id:D10}.{ext}.
/// </summary>
public readonly partial record struct StorageResourceName(string CreatorId, string Tag, long Id, string Extension)
{
    /// <summary>
    /// Accepts exactly ten digits for the ID and exactly three alphanumeric characters for the
    /// extension; anything else fails the match.
    /// </summary>
    [GeneratedRegex(@"^([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})_([A-Za-z0-9]+)_(\d{10})\.([A-Za-z0-9]{3})$")]
    private static partial Regex NameRegex();
    /// <summary>
    /// Nazwa bazowa fragmentu bez kropki i rozszerzenia.
    /// </summary>
    public string Base => Format(CreatorId, Tag, Id, "").TrimEnd('.');
    public static string Format(string creatorId, string tag, long id, string extension) =>
        $"{creatorId.ToLowerInvariant()}_{tag}_{id:D10}.{extension}";
    public static bool TryParse(string fileName, out StorageResourceName name)
    {
        var m = NameRegex().Match(fileName);
        if (!m.Success)
        {
            name = default;
            return false;
        }
        // Ten digits never exceed 9999999999, so long.Parse cannot overflow here; the tag keeps
        // its original case.
        name = new StorageResourceName(
            m.Groups[1].Value.ToLowerInvariant(),
            m.Groups[2].Value,
            long.Parse(m.Groups[3].Value),
            m.Groups[4].Value.ToLowerInvariant());
        return true;
    }
}
