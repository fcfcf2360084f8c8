namespace S3BucketClient.Modules.Browser.Infrastructure.Pdf;

/// <summary>
/// BGRA pixel data of one rendered page, ready to be copied into an Avalonia
/// <c>WriteableBitmap</c>.
/// </summary>
public sealed record PdfPageBitmap(
    byte[] Pixels,
    int PixelWidth,
    int PixelHeight,
    int Stride,
    double WidthPoints,
    double HeightPoints);
