namespace S3BucketClient.Modules.Browser.Infrastructure.Pdf;

/// <summary>Raised by the PDF preview path; the message is user-displayable.</summary>
public sealed class PdfPreviewException(string message, Exception? inner = null) : Exception(message, inner);
