/*
 * Previews a file from an IPreviewSource. LoadCommand asks FilePreviewLoader for content, and the
 * content type decides Kind and fills Text, ImageData or an open PDF document, which is then
 * rasterized one page at a time on a worker thread. Page and zoom commands all end in RenderAsync,
 * where a version counter lets only the newest request publish its bitmap. Close and Open both
 * signal CloseRequested, and Open also sets OpenRequested so the listener can tell them apart.
 * Dispose cancels the shared token, frees the PDF document and completes the close stream, and its
 * body runs only once.
 */
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.Infrastructure.Pdf;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

public sealed class FilePreviewViewModel : ViewModelBase
{
    // The page is rasterized at twice the on-screen size, so text stays sharp when the window is
    // maximized instead of blowing a 96dpi bitmap up to twice its physical-resolution width.
    private const double PdfOversampling = 2d;

    public static readonly IReadOnlyList<double> ZoomLevels = [0.5d, 0.75d, 1d, 1.25d, 1.5d, 2d, 3d];

    /// <summary>
    /// One token shared by loading and every render; only Dispose cancels it, so it stops all
    /// pending work at once.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Subject<RxVoid> _closeRequested = new();
    private readonly IPreviewSource _source;
    private PdfiumDocument? _pdf;
    /// <summary>
    /// Bumped by each render; a finished render publishes only if this still equals the value it
    /// took.
    /// </summary>
    private int _renderVersion;
    /// <summary>
    /// 0 or 1, swapped atomically so a second Dispose call does nothing.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Index into ZoomLevels; 2 selects 1.0, which matches the "100%" that _zoomPercent starts
    /// with, so the two must change together.
    /// </summary>
    private int _zoomIndex = 2;
    private FilePreviewKind _kind;
    private bool _isLoaded;
    private bool _isBusy;
    private string? _infoText = string.Empty;
    private string? _errorText;
    private string? _noticeText;
    private string? _unsupportedText;
    private string? _text;
    private bool _wrapText;
    private byte[]? _imageData;
    private PdfPageBitmap? _pdfPage;
    private double _pdfDisplayWidth;
    private double _pdfDisplayHeight;
    private int _pageIndex;
    private int _pageCount;
    private string _zoomPercent = "100%";

    public FilePreviewViewModel(IPreviewSource source, string location, bool canOpen = true)
    {
        _source = source;
        Location = location;
        Title = string.Format(Strings.PreviewTitle, source.Name);
        CanOpen = canOpen;

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        CloseCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(default));
        OpenCommand = ReactiveCommand.Create(() =>
        {
            OpenRequested = true;
            _closeRequested.OnNext(default);
        });
        // Previous is enabled only for a PDF past its first page; Next only before the last, e.g.
        // with 3 pages at indexes 0 and 1.
        PreviousPageCommand = ReactiveCommand.CreateFromTask(
            () => ShowPageAsync(PageIndex - 1),
            this.WhenAnyValue(preview => preview.PageIndex, preview => preview.IsPdf, (page, pdf) => pdf && page > 0));
        NextPageCommand = ReactiveCommand.CreateFromTask(
            () => ShowPageAsync(PageIndex + 1),
            this.WhenAnyValue(preview => preview.PageIndex, preview => preview.PageCount, preview => preview.IsPdf,
                (page, count, pdf) => pdf && page < count - 1));
        // _zoomIndex is not observable, so ZoomPercent serves as the trigger: ZoomAsync sets the
        // index before it changes ZoomPercent, so the check reads the new index.
        ZoomInCommand = ReactiveCommand.CreateFromTask(
            () => ZoomAsync(1),
            this.WhenAnyValue(preview => preview.ZoomPercent, preview => preview.IsPdf,
                (_, pdf) => pdf && _zoomIndex < ZoomLevels.Count - 1));
        ZoomOutCommand = ReactiveCommand.CreateFromTask(
            () => ZoomAsync(-1),
            this.WhenAnyValue(preview => preview.ZoomPercent, preview => preview.IsPdf,
                (_, pdf) => pdf && _zoomIndex > 0));
    }

    public IObservable<RxVoid> CloseRequested => _closeRequested;

    public string Title { get; }

    public string Location { get; }

    public string FileName => _source.Name;

    public bool CanOpen { get; }

    public bool OpenRequested { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> OpenCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> PreviousPageCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> NextPageCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ZoomInCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ZoomOutCommand { get; }

    public FilePreviewKind Kind
    {
        get => _kind;
        // The Is* flags are computed from Kind, so each one is raised here or bound views would
        // not update.
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _kind, value);
            RaisePropertyChanged(nameof(IsText));
            RaisePropertyChanged(nameof(IsImage));
            RaisePropertyChanged(nameof(IsPdf));
            RaisePropertyChanged(nameof(IsUnsupported));
        }
    }

    public bool IsLoaded
    {
        get => _isLoaded;
        // IsUnsupported also depends on IsLoaded, so the unsupported panel appears only once
        // loading has ended.
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _isLoaded, value);
            RaisePropertyChanged(nameof(IsUnsupported));
        }
    }

    public bool IsText => Kind is FilePreviewKind.Text or FilePreviewKind.Json;

    public bool IsImage => Kind == FilePreviewKind.Image;

    public bool IsPdf => Kind == FilePreviewKind.Pdf;

    public bool IsUnsupported => IsLoaded && Kind == FilePreviewKind.Unsupported;

    public bool IsBusy
    {
        get => _isBusy;
        private set => _ = this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public string? InfoText
    {
        get => _infoText;
        private set => _ = this.RaiseAndSetIfChanged(ref _infoText, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        private set => _ = this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    public string? NoticeText
    {
        get => _noticeText;
        private set => _ = this.RaiseAndSetIfChanged(ref _noticeText, value);
    }

    public string? UnsupportedText
    {
        get => _unsupportedText;
        private set => _ = this.RaiseAndSetIfChanged(ref _unsupportedText, value);
    }

    public string? Text
    {
        get => _text;
        private set => _ = this.RaiseAndSetIfChanged(ref _text, value);
    }

    public bool WrapText
    {
        get => _wrapText;
        set => _ = this.RaiseAndSetIfChanged(ref _wrapText, value);
    }

    public byte[]? ImageData
    {
        get => _imageData;
        private set => _ = this.RaiseAndSetIfChanged(ref _imageData, value);
    }

    public PdfPageBitmap? PdfPage
    {
        get => _pdfPage;
        private set => _ = this.RaiseAndSetIfChanged(ref _pdfPage, value);
    }

    public double PdfDisplayWidth
    {
        get => _pdfDisplayWidth;
        private set => _ = this.RaiseAndSetIfChanged(ref _pdfDisplayWidth, value);
    }

    public double PdfDisplayHeight
    {
        get => _pdfDisplayHeight;
        private set => _ = this.RaiseAndSetIfChanged(ref _pdfDisplayHeight, value);
    }

    public int PageIndex
    {
        get => _pageIndex;
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _pageIndex, value);
            RaisePropertyChanged(nameof(PageText));
        }
    }

    public int PageCount
    {
        get => _pageCount;
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _pageCount, value);
            RaisePropertyChanged(nameof(PageText));
        }
    }

    /// <summary>
    /// Shows a 1-based page number, e.g. index 0 of 5 pages formats as page 1 of 5; it is empty
    /// when no PDF is open.
    /// </summary>
    public string PageText => PageCount == 0 ? string.Empty : string.Format(Strings.PageOf, PageIndex + 1, PageCount);

    public string ZoomPercent
    {
        get => _zoomPercent;
        private set => _ = this.RaiseAndSetIfChanged(ref _zoomPercent, value);
    }

    /// <summary>The image control could not decode what the signature said it is.</summary>
    public void ReportImageError(string message)
    {
        // The bytes are cleared first so the view drops the image it could not decode before
        // switching to the unsupported panel.
        ImageData = null;
        ShowUnsupported(message);
    }

    public override void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Cancelling before disposing stops pending loads and renders; a worker still using the
        // document ends in ObjectDisposedException, which RenderAsync ignores.
        _cancellation.Cancel();
        // Taking the document out atomically makes sure it is disposed at most once.
        Interlocked.Exchange(ref _pdf, null)?.Dispose();
        _closeRequested.OnCompleted();
        base.Dispose();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        // The size is shown while loading and replaced once the content kind is known.
        InfoText = SafeSize();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters that
            // follow raise their notifications there.
            var content = await FilePreviewLoader.LoadAsync(_source, _cancellation.Token).ConfigureAwait(true);
            switch (content)
            {
                case TextPreviewContent text:
                    Text = text.Text;
                    NoticeText = text.Notice;
                    Kind = text.Kind;
                    break;
                case ImagePreviewContent image:
                    Kind = FilePreviewKind.Image;
                    ImageData = image.Data;
                    break;
                case PdfPreviewContent pdf:
                    await OpenPdfAsync(pdf.Data, _cancellation.Token).ConfigureAwait(true);
                    break;
                case UnsupportedPreviewContent unsupported:
                    ShowUnsupported(unsupported.Reason);
                    break;
            }

            // Unsupported files show only the size; a PDF adds its page count through the plural
            // forms, and other kinds add the name from Describe.
            InfoText = Kind == FilePreviewKind.Unsupported
                ? SafeSize()
                : Kind == FilePreviewKind.Pdf
                    ? $"{SafeSize()} · PDF · {Plural.Format(PageCount, Strings.Pages_One, Strings.Pages_Few, Strings.Pages_Many)}"
                    : $"{SafeSize()} · {Describe(Kind)}";
        }
        catch (OperationCanceledException)
        {
            // The preview was closed while this was running.
        }
        catch (PdfPreviewException failure)
        {
            // A PDF that cannot be opened becomes an unsupported preview carrying the failure
            // message.
            ShowUnsupported(failure.Message);
        }
        catch (Exception exception) when (exception is FileSystemException or IOException or UnauthorizedAccessException)
        {
            // Read failures show both the raw message and a general unreadable notice.
            ErrorText = exception.Message;
            ShowUnsupported(Strings.FileUnreadable);
        }
        finally
        {
            // Runs on every outcome, so the busy state always clears and the unsupported panel can
            // appear.
            IsLoaded = true;
            IsBusy = false;
        }
    }

    private async Task OpenPdfAsync(byte[] data, CancellationToken cancellationToken)
    {
        // The token only stops the task from starting; a document already being opened still
        // finishes and is checked below.
        var document = await Task.Run(() => PdfiumDocument.Open(data), cancellationToken).ConfigureAwait(true);
        if (cancellationToken.IsCancellationRequested)
        {
            // The document is not yet stored in _pdf, so Dispose would never see it and it must be
            // freed here.
            document.Dispose();
            return;
        }

        // Stored before the page check so that Dispose frees it even when it has no pages.
        _pdf = document;
        PageCount = document.PageCount;
        if (PageCount == 0)
        {
            // Kind never becomes Pdf here, so the page and zoom commands stay disabled.
            ShowUnsupported(Strings.PdfNoPages);
            return;
        }

        Kind = FilePreviewKind.Pdf;
        await RenderAsync(0).ConfigureAwait(true);
    }

    private async Task ShowPageAsync(int index)
    {
        // The commands already disable at the edges; this guard covers calls that arrive after the
        // page count or document has changed.
        if (_pdf is null || index < 0 || index >= PageCount)
        {
            return;
        }

        await RenderAsync(index).ConfigureAwait(true);
    }

    private async Task ZoomAsync(int step)
    {
        // Clamping keeps the index in range, e.g. index 6 plus 1 stays 6, which returns without
        // rendering again.
        var next = Math.Clamp(_zoomIndex + step, 0, ZoomLevels.Count - 1);
        if (next == _zoomIndex)
        {
            return;
        }

        _zoomIndex = next;
        // Formats the factor as a whole percent, e.g. 0.75 becomes "75%".
        ZoomPercent = $"{(ZoomLevels[next] * 100):0}%";
        await RenderAsync(PageIndex).ConfigureAwait(true);
    }

    private async Task RenderAsync(int index)
    {
        // A local copy keeps this render on one document even if Dispose clears _pdf meanwhile.
        var document = _pdf;
        if (document is null)
        {
            return;
        }

        var version = Interlocked.Increment(ref _renderVersion);
        var zoom = ZoomLevels[_zoomIndex];
        // 72dpi at 100% zoom, so the page keeps its proportions and reads at a natural size.
        var screenScale = zoom * 96d / 72d;
        try
        {
            var bitmap = await Task.Run(
                () => document.RenderPage(index, screenScale * PdfOversampling),
                _cancellation.Token).ConfigureAwait(true);
            if (version != _renderVersion)
            {
                // A newer zoom or page request arrived while this one rasterized.
                return;
            }

            // The page index moves only after a successful render, so a failed render leaves the
            // previous page and its number in place.
            PageIndex = index;
            PdfDisplayWidth = bitmap.WidthPoints * screenScale;
            PdfDisplayHeight = bitmap.HeightPoints * screenScale;
            // The size is set before the bitmap so the view already has the new dimensions when
            // the bitmap arrives.
            PdfPage = bitmap;
            // A successful render clears an error left by an earlier failed page.
            ErrorText = null;
        }
        catch (OperationCanceledException)
        {
            // The preview closed or moved to another page; this render is no longer wanted.
        }
        catch (ObjectDisposedException)
        {
            // The preview closed while a worker was rasterizing; the document went with it.
        }
        catch (PdfPreviewException failure)
        {
            // A page that fails to render reports its error but keeps the last good bitmap on
            // screen.
            ErrorText = failure.Message;
        }
    }

    private void ShowUnsupported(string reason)
    {
        // Used for loader results, for PDF and image failures and for read errors; it changes only
        // Kind and the reason, never the content fields.
        Kind = FilePreviewKind.Unsupported;
        UnsupportedText = reason;
    }

    private string SafeSize()
    {
        // Reading the length can throw IOException, which here yields an empty size so loading and
        // the error paths go on.
        try
        {
            return BrowserEntryViewModel.FormatSize(_source.Length);
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unsupported falls to the empty default, but LoadAsync never calls this for that kind.
    /// </summary>
    private static string Describe(FilePreviewKind kind) => kind switch
    {
        FilePreviewKind.Json => "JSON",
        FilePreviewKind.Text => Strings.KindText,
        FilePreviewKind.Image => Strings.KindImage,
        FilePreviewKind.Pdf => "PDF",
        _ => string.Empty
    };
}
