/*
 * Renders pages of a PDF held in memory through PDFium's native functions. Open pins the caller's
 * byte array, initialises the library the first time it succeeds, loads the document and turns
 * load failures into user-facing messages. RenderPage loads one page, rasterises it into a
 * white-filled native bitmap and copies the pixels into a managed PdfPageBitmap. Every native call
 * runs under one static lock shared by all instances, and Dispose closes the document before
 * releasing the pinned buffer it reads from.
 */
using System.Runtime.InteropServices;

namespace S3BucketClient.Modules.Browser.Infrastructure.Pdf;

/// <summary>
/// PDFium rendering session for one document. The PDFium binding is a C library
/// without thread safety, so every operation — initialisation, loading,
/// rendering, page and document release — is serialised through a single shared
/// lock. Documents are opened from the full byte buffer kept pinned until
/// <see cref="Dispose"/>.
/// </summary>
public sealed class PdfiumDocument : IDisposable
{
    /// <summary>Upper bound for the longer side of a rendered page, in pixels.</summary>
    public const int MaxPixelSide = 4096;

    /// <summary>Render annotations along with the page content.</summary>
    private const int RenderAnnotations = 0x01;

    /// <summary>
    /// Static so that a single lock and a single init flag cover every instance using the
    /// process-wide native library.
    /// </summary>
    private static readonly Lock Gate = new();
    /// <summary>
    /// Set only after FPDF_InitLibrary returns, and read or written only while Gate is held, so
    /// initialisation runs at most once.
    /// </summary>
    private static bool s_initialized;

    /// <summary>
    /// Pin on the caller's array; it must stay allocated until _document is closed, because the
    /// loaded document refers to this memory.
    /// </summary>
    private GCHandle _data;
    /// <summary>
    /// Set to zero by Dispose, which RenderPage checks to throw ObjectDisposedException.
    /// </summary>
    private IntPtr _document;

    private PdfiumDocument(GCHandle data, IntPtr document, int pageCount)
    {
        _data = data;
        _document = document;
        PageCount = pageCount;
    }

    public int PageCount { get; }

    public static PdfiumDocument Open(byte[] data)
    {
        using var _ = Gate.EnterScope();
        EnsureInitialized();

        // Pinned so the garbage collector cannot move the array while PDFium holds its address;
        // freed on failure below or in Dispose.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        var document = Native.FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), data.Length, null);
        if (document == IntPtr.Zero)
        {
            // Read straight after the failed load while the lock is still held, so no other call
            // can replace the library's last error.
            var error = Native.FPDF_GetLastError();
            pin.Free();
            // Codes without a dedicated message fall through to a formatted message that carries
            // the raw code.
            var message = error switch
            {
                4 => S3BucketClient.Modules.Browser.Resources.Strings.PdfPasswordProtected,
                5 => S3BucketClient.Modules.Browser.Resources.Strings.PdfSecurityUnsupported,
                2 or 3 => S3BucketClient.Modules.Browser.Resources.Strings.PdfInvalid,
                _ => string.Format(S3BucketClient.Modules.Browser.Resources.Strings.PdfOpenFailed, error),
            };
            throw new PdfPreviewException(message);
        }

        // The page count is read once here and cached for the range checks in RenderPage.
        return new PdfiumDocument(pin, document, Native.FPDF_GetPageCount(document));
    }

    public PdfPageBitmap RenderPage(int index, double scale)
    {
        // Argument checks run before taking the lock; valid indexes are 0 to PageCount - 1.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, PageCount);

        using var _ = Gate.EnterScope();
        // Checked inside the lock so a concurrent Dispose cannot close the document between this
        // check and the page load.
        ObjectDisposedException.ThrowIf(_document == IntPtr.Zero, this);

        var page = Native.FPDF_LoadPage(_document, index);
        if (page == IntPtr.Zero)
        {
            throw new PdfPreviewException(string.Format(S3BucketClient.Modules.Browser.Resources.Strings.PdfPageUnreadable, index + 1));
        }

        try
        {
            var pointsWidth = Native.FPDF_GetPageWidthF(page);
            var pointsHeight = Native.FPDF_GetPageHeightF(page);

            // The requested scale is the device scale the result is shown at; the
            // physical pixel budget clamps the raster size for very large posters.
            var pixelBudget = Math.Min(1d, MaxPixelSide / Math.Max(pointsWidth * scale, pointsHeight * scale));
            // Example: a 2000 x 1000 pt page at scale 3 has a longer side of 6000 px, giving a
            // budget of 4096 / 6000, so it renders at 4096 x 2048; at scale 1 the budget is capped
            // at 1 and it renders at 2000 x 1000. Math.Max keeps each side at least 1 pixel.
            var width = Math.Max(1, (int)Math.Round(pointsWidth * scale * pixelBudget));
            var height = Math.Max(1, (int)Math.Round(pointsHeight * scale * pixelBudget));

            // BGRA, so Avalonia maps the same memory without swapping channels.
            var bitmap = Native.FPDFBitmap_Create(width, height, 1);
            if (bitmap == IntPtr.Zero)
            {
                throw new PdfPreviewException(S3BucketClient.Modules.Browser.Resources.Strings.PdfOutOfMemory);
            }

            try
            {
                // Filled opaque white first so any area the render leaves untouched appears as
                // white paper.
                Native.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                // Rotation 0 and only the annotation flag are passed.
                Native.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, RenderAnnotations);

                // Rows can be padded beyond width times 4 bytes, so the copy size and the returned
                // bitmap both use the stride.
                var stride = Native.FPDFBitmap_GetStride(bitmap);
                var pixels = new byte[stride * height];
                // Copied into managed memory because the native buffer is destroyed in the finally
                // below.
                Marshal.Copy(Native.FPDFBitmap_GetBuffer(bitmap), pixels, 0, pixels.Length);
                return new PdfPageBitmap(pixels, width, height, stride, pointsWidth, pointsHeight);
            }
            finally
            {
                // The bitmap is destroyed before the page is closed, both while the lock is still
                // held.
                Native.FPDFBitmap_Destroy(bitmap);
            }
        }
        finally
        {
            Native.FPDF_ClosePage(page);
        }
    }

    public void Dispose()
    {
        // A second call is harmless: each release step checks its own state first.
        using var _ = Gate.EnterScope();
        if (_document != IntPtr.Zero)
        {
            Native.FPDF_CloseDocument(_document);
            _document = IntPtr.Zero;
        }

        if (_data.IsAllocated)
        {
            _data.Free();
        }
    }

    private static void EnsureInitialized()
    {
        // Called only from Open with Gate held, so this check needs no further synchronisation.
        if (s_initialized)
        {
            return;
        }

        try
        {
            Native.FPDF_InitLibrary();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // A missing or incompatible native library becomes a displayable error; s_initialized
            // stays false, so the next Open tries again.
            throw new PdfPreviewException(S3BucketClient.Modules.Browser.Resources.Strings.PdfUnavailable, exception);
        }

        s_initialized = true;
    }

    /// <summary>
    /// P/Invoke surface of the PDFium library.
    /// </summary>
    private static class Native
    {
        private const string Library = "pdfium";

        [DllImport(Library)]
        public static extern void FPDF_InitLibrary();

        [DllImport(Library)]
        public static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, [MarshalAs(UnmanagedType.LPStr)] string? password);

        [DllImport(Library)]
        public static extern uint FPDF_GetLastError();

        [DllImport(Library)]
        public static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport(Library)]
        public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);

        [DllImport(Library)]
        public static extern float FPDF_GetPageWidthF(IntPtr page);

        [DllImport(Library)]
        public static extern float FPDF_GetPageHeightF(IntPtr page);

        [DllImport(Library)]
        public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

        [DllImport(Library)]
        public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

        [DllImport(Library)]
        public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        [DllImport(Library)]
        public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

        [DllImport(Library)]
        public static extern int FPDFBitmap_GetStride(IntPtr bitmap);

        [DllImport(Library)]
        public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        [DllImport(Library)]
        public static extern void FPDF_ClosePage(IntPtr page);

        [DllImport(Library)]
        public static extern void FPDF_CloseDocument(IntPtr document);
    }
}
