using System.Globalization;
using S3BucketClient.Shared.Modularity;

namespace S3BucketClient.Shared.Tests;

public sealed class PluralTests
{
    [Theory]
    [InlineData(1, "one")]
    [InlineData(2, "few")]
    [InlineData(4, "few")]
    [InlineData(22, "few")]
    [InlineData(0, "many")]
    [InlineData(5, "many")]
    [InlineData(12, "many")]
    [InlineData(14, "many")]
    [InlineData(112, "many")]
    public void Polish_takes_one_few_or_many(long count, string expected) =>
        Assert.Equal(expected, InCulture("pl", () => Plural.Pick(count, "one", "few", "many")));

    [Fact]
    public void Other_languages_take_one_or_many()
    {
        Assert.Equal("1 file", InCulture("en", () => Plural.Format(1, "{0} file", "{0} few", "{0} files")));
        Assert.Equal("2 files", InCulture("en", () => Plural.Format(2, "{0} file", "{0} few", "{0} files")));
    }

    private static string InCulture(string culture, Func<string> pick)
    {
        var previous = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        try
        {
            return pick();
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }
}
