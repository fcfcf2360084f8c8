using System.Globalization;

namespace S3BucketClient.Shared.UI;

/// <summary>A language the user interface offers; an empty code means the system's language.</summary>
public sealed record UiLanguage(string Code, string DisplayName);

public static class UiLanguages
{
    /// <summary>The offered languages; the first (system default) stands for an empty or unknown code.</summary>
    public static IReadOnlyList<UiLanguage> All =>
    [
        new("", Resources.Strings.SystemDefaultLanguage),
        new("en", "English"),
        new("pl", "Polski"),
    ];

    /// <summary>Makes <paramref name="code"/> the UI culture; an empty or unknown code keeps the system's.</summary>
    public static void Apply(string? code)
    {
        if (string.IsNullOrEmpty(code) || All.All(language => language.Code != code))
        {
            return;
        }

        var culture = CultureInfo.GetCultureInfo(code);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}
