using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>Turns PNG bytes (the share link's QR code) into a bitmap; anything else gives no image.</summary>
public sealed class PngBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not byte[] { Length: > 0 } png)
        {
            return null;
        }

        using var stream = new MemoryStream(png);
        return new Bitmap(stream);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
