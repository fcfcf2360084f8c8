using System.Globalization;

namespace S3BucketClient.Shared.Modularity;

/// <summary>
/// Polish-aware plural forms: one (1), few (numbers ending in 2-4, except
/// 12, 13, 14), many (everything else). Other languages use only one or many.
/// Usage: Plural.Format(n, "żądanie", "żądania", "żądań").
/// </summary>
public static class Plural
{
    /// <summary>
    /// Picks the proper string for the count and formats the count into it as {0}.
    /// </summary>
    public static string Format(long count, string one, string few, string many)
        => string.Format(Pick(count, one, few, many), count);

    /// <summary>
    /// Picks the proper form without formatting.
    /// </summary>
    public static string Pick(long count, string one, string few, string many)
    {
        if (count == 1) return one;

        // The UI culture decides. Outside Polish, zero and every count but 1 take many.
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (lang == "pl")
        {
            var n10 = count % 10;
            var n100 = count % 100;
            // Example: 22 gives n10=2, n100=22, so few; 112 gives n100=12, so many. Negative
            // counts keep their sign under %, so they get many.
            var usesFewForm = n10 >= 2 && n10 <= 4 && !(n100 >= 12 && n100 <= 14);
            return usesFewForm ? few : many;
        }

        return many;
    }
}
