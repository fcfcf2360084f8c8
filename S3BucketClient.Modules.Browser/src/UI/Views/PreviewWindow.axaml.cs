using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Infrastructure.Pdf;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>
/// Preview media: image bytes decoded into a <see cref="Bitmap"/>, or a rendered PDF page
/// (<see cref="PdfPageBitmap"/>) copied into one. The load command runs when the window opens.
/// </summary>
public partial class PreviewWindow : ReactiveWindow<FilePreviewViewModel>
{
    private FilePreviewViewModel _viewModel = null!;

    public PreviewWindow() => InitializeComponent();

    public PreviewWindow(FilePreviewViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Only the first close request is acted on.
        viewModel.CloseRequested.Take(1).Subscribe(_ => Close());
        // Execute returns a cold observable, and this empty Subscribe is what starts the load.
        Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
        Closed += (_, _) =>
        {
            // Unsubscribe before disposing, so a late ImageData or PdfPage change can't put a
            // bitmap into a closed window where nothing disposes it.
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            ReplaceBitmap(ImageView, null);
            ReplaceBitmap(PdfView, null);
        };
        KeyDown += OnWindowKeyDown;
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Space closes the preview, as in a quick look; skipped while the text view has focus.
        if (e is { Key: Key.Space, KeyModifiers: KeyModifiers.None } && !TextView.IsFocused)
        {
            e.Handled = true;
            Close();
        }
    }

    private void OnViewModelPropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(FilePreviewViewModel.ImageData) when _viewModel is { } vm:
                // A failed decode yields null, which still clears and disposes the previous image.
                ReplaceBitmap(ImageView, vm.ImageData is { } data ? DecodeImage(vm, data) : null);
                break;
            case nameof(FilePreviewViewModel.PdfPage) when _viewModel is { } vm:
                ReplaceBitmap(PdfView, vm.PdfPage is { } page ? ToBitmap(page) : null);
                break;
        }
    }

    private static Bitmap? DecodeImage(FilePreviewViewModel viewModel, byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or IOException)
        {
            // Unknown or corrupt image bytes are reported through the view model; the image stays empty.
            viewModel.ReportImageError(Strings.ImageFormatUnsupported);
            return null;
        }
    }

    private static Bitmap ToBitmap(PdfPageBitmap page)
    {
        // Avalonia copies the pixels during construction (they're only valid for the call), so pinning
        // the managed buffer just for the duration is enough - no native reference is retained.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(page.Pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // Pixels must be premultiplied BGRA rows of Stride bytes; the shown size comes from
            // PdfDisplayWidth/Height with Stretch=Fill, not from this DPI.
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, handle.AddrOfPinnedObject(),
                new PixelSize(page.PixelWidth, page.PixelHeight), new Vector(96, 96), page.Stride);
        }
        finally
        {
            // Freed in finally so the buffer is unpinned even if construction throws.
            handle.Free();
        }
    }

    private static void ReplaceBitmap(Image image, Bitmap? bitmap)
    {
        var previous = image.Source as Bitmap;
        // The new source is set before the old bitmap is disposed, so the Image never shows a
        // disposed bitmap; passing null clears the image and frees its bitmap.
        image.Source = bitmap;
        previous?.Dispose();
    }
}
