using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace S3BucketClient.Shared.UI;

public static class IconConverters
{
    /// <summary>Turns an icon resource key (e.g. "Icon.Folder3Line") into the application's geometry of that name.</summary>
    public static IValueConverter FromResourceKey { get; } = new FuncValueConverter<string?, Geometry?>(key =>
        key is not null && Application.Current is { } application && application.TryFindResource(key, out var resource)
            ? resource as Geometry
            : null);
}
