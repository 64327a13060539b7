/*
 * Turns an opened document into a page list with small images and one large preview, with texts in
 * the user's language. The document view model opens one render session, creates a page view model
 * per page and hands it that session, loads small images for the first pages in order, and selects
 * page one once its image is ready. A generation counter and a cancellation source, guarded by one
 * lock, let each load, cancel or resume make older work drop its results. Language changes are
 * passed down by RefreshLocalization calls. A static helper shortens long paths, and a separate
 * view model labels actions that are not yet available.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading;

namespace BraroFen.ViewModels.Pages;

internal static class PathDisplayFormatter
{
    /// <summary>
    /// Returns the path without trailing separators if it has at most 54 characters. Longer paths
    /// are cut to the last folder and the file name, so a long Windows path ending in
    /// Archive\summary.pdf becomes "...\Archive\summary.pdf". Null or whitespace input gives an
    /// empty string.
    /// </summary>
    public static string Shorten(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var trimmedPath = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (trimmedPath.Length <= 54)
        {
            return trimmedPath;
        }

        var fileName = Path.GetFileName(trimmedPath);
        // The folder name comes out empty when the file sits directly under a root, and the result
        // is then "...\" plus the file name.
        var parentName = Path.GetFileName(Path.GetDirectoryName(trimmedPath) ?? string.Empty);
        // Without a last segment an ellipsis would show nothing useful, so the full trimmed path
        // is kept even though it is long.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return trimmedPath;
        }

        if (!string.IsNullOrWhiteSpace(parentName))
        {
            return $"...{Path.DirectorySeparatorChar}{parentName}{Path.DirectorySeparatorChar}{fileName}";
        }

        return $"...{Path.DirectorySeparatorChar}{fileName}";
    }
}

public sealed partial class PdfPreviewDocumentViewModel : BaseViewModel
{
    private readonly BraroFen.Services.IPdfRenderService renderService;
    private readonly BraroFen.Services.IPdfRenderSessionFactory renderSessionFactory;
    private readonly BraroFen.Services.ILocalizationService localizationService;
    /// <summary>
    /// BeginRendering replaces this source, and so does EnsureActiveRenderingContext after a
    /// cancel. Work holding an older token is stopped through that token.
    /// </summary>
    private CancellationTokenSource renderingCancellation = new();
    private readonly object renderingCancellationSync = new();
    /// <summary>
    /// Raised by every new load, every cancel and every revived source. Async work compares the
    /// generation it started with and drops its results if the numbers differ.
    /// </summary>
    private int renderingGeneration;
    /// <summary>
    /// Opened lazily and shared with every page view model. ClearRendering is the only place that
    /// detaches and disposes it.
    /// </summary>
    private BraroFen.Services.IPdfRenderSession? renderSession;

    /// <summary>
    /// Pages beyond this index are added with no image and stay NotLoaded until something else
    /// loads them.
    /// </summary>
    private const int InitialThumbnailLoadLimit = 24;

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(StatusText))]
    [NotifyPropertyChangedForAttribute(nameof(IsFailed))]
    private PdfPreviewDocumentState state;

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(PageCountText))]
    private int? pageCount;

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(PreviewStatusText))]
    private PdfThumbnailState previewState;

    [ObservablePropertyAttribute]
    private ImageSource? previewImage;

    [ObservablePropertyAttribute]
    private PdfPreviewPageViewModel? selectedPage;

    public PdfPreviewDocumentViewModel(
        string documentPath,
        BraroFen.Services.IPdfRenderService renderService,
        BraroFen.Services.ILocalizationService localizationService,
        BraroFen.Services.IPdfRenderSessionFactory? renderSessionFactory = null)
    {
        DocumentPath = documentPath;
        DisplayName = Path.GetFileName(documentPath);
        this.renderService = renderService;
        // Without a factory, sessions are opened through the render service itself.
        this.renderSessionFactory = renderSessionFactory ?? new BraroFen.Services.PdfRenderServiceSessionFactory(renderService);
        this.localizationService = localizationService;
        Pages = [];
    }

    public string DocumentPath { get; }

    public string DisplayName { get; }

    public ObservableCollection<PdfPreviewPageViewModel> Pages { get; }

    public bool IsFailed => State == PdfPreviewDocumentState.Failed;

    public string StatusText => State switch
    {
        PdfPreviewDocumentState.Loading => localizationService.GetString("Preview.Document.Loading"),
        PdfPreviewDocumentState.Ready => localizationService.GetString("Preview.Document.Ready"),
        PdfPreviewDocumentState.Failed => localizationService.GetString("Preview.Document.Failed"),
        _ => localizationService.GetString("Preview.Document.Waiting"),
    };

    public string PageCountText => PageCount.HasValue
        ? localizationService.Format("Preview.Document.PageCount", PageCount.Value)
        : localizationService.GetString("Preview.Document.PageCountUnknown");

    public string PreviewStatusText => PreviewState switch
    {
        PdfThumbnailState.Loading => localizationService.GetString("Preview.Large.Loading"),
        PdfThumbnailState.Ready => localizationService.GetString("Preview.Large.Ready"),
        PdfThumbnailState.Failed => localizationService.GetString("Preview.Large.Failed"),
        _ => localizationService.GetString("Preview.Large.Empty"),
    };

    public async Task LoadAsync()
    {
        // Starting a new generation first cancels any load or preview still running for this
        // document.
        var context = this.BeginRendering();
        this.Pages.Clear();
        this.SelectedPage = null;
        this.PreviewImage = null;
        this.PreviewState = PdfThumbnailState.NotLoaded;
        this.PageCount = null;
        this.State = PdfPreviewDocumentState.Loading;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the page collection and
            // bound properties below are changed there. An existing session is reused across
            // reloads.
            this.renderSession ??= await this.renderSessionFactory.OpenAsync(this.DocumentPath, context.Token).ConfigureAwait(true);
            // A session page count of int.MaxValue is treated as unknown, and the count is then
            // asked from the render service instead.
            var totalPages = this.renderSession.PageCount == int.MaxValue
                ? (await this.renderService.LoadDocumentInfoAsync(this.DocumentPath, context.Token)).PageCount
                : this.renderSession.PageCount;

            // Opening may have taken long enough for a cancel or a newer load to take over.
            // Applying the count then would overwrite that newer state.
            if (!this.IsCurrentRendering(context.Generation)) return;

            this.PageCount = totalPages;

            for (var index = 0; index < totalPages; index++)
            {
                context.Token.ThrowIfCancellationRequested();
                if (!this.IsCurrentRendering(context.Generation)) return;

                var page = new PdfPreviewPageViewModel(this.DocumentPath, index, this.renderService, this.localizationService, this.renderSession);
                this.Pages.Add(page);

                if (index < InitialThumbnailLoadLimit)
                {
                    // Small images are awaited one after another, so the list grows page by page.
                    // With 100 pages, pages 1 to 24 get images and pages 25 to 100 are added as
                    // NotLoaded.
                    await page.LoadThumbnailAsync(context.Token);
                }

                if (!this.IsCurrentRendering(context.Generation)) return;

                // Page one is shown large only if its small image rendered. If it failed, nothing
                // is selected and the preview stays empty.
                if (index == 0 && page.ThumbnailState == PdfThumbnailState.Ready)
                {
                    await this.SelectPageAsync(page);
                }
            }

            if (this.IsCurrentRendering(context.Generation))
            {
                this.State = PdfPreviewDocumentState.Ready;
            }
        }
        catch (OperationCanceledException)
        {
            // A newer load owns the state, so a stale cancel must not reset it to Waiting.
            if (this.IsCurrentRendering(context.Generation))
            {
                this.State = PdfPreviewDocumentState.Waiting;
            }
        }
        catch
        {
            if (this.IsCurrentRendering(context.Generation))
            {
                this.State = PdfPreviewDocumentState.Failed;
            }
        }
    }

    /// <summary>
    /// A Ready document keeps its pages and only gets a live token again, so page selection can
    /// render. Any other state reloads from scratch.
    /// </summary>
    public Task ResumeRenderingAsync()
    {
        if (this.State == PdfPreviewDocumentState.Ready)
        {
            this.EnsureActiveRenderingContext();
            return Task.CompletedTask;
        }

        return this.LoadAsync();
    }

    /// <summary>
    /// Raising the generation makes every running load and preview discard its results. The source
    /// is cancelled but not replaced, so the next selection or load creates a new one.
    /// </summary>
    public void CancelRendering()
    {
        lock (this.renderingCancellationSync)
        {
            this.renderingGeneration++;
            this.renderingCancellation.Cancel();
        }

        if (this.State == PdfPreviewDocumentState.Loading)
        {
            this.State = PdfPreviewDocumentState.Waiting;
        }

        if (this.PreviewState == PdfThumbnailState.Loading)
        {
            this.PreviewState = PdfThumbnailState.NotLoaded;
        }

        this.renderService.CancelDocumentRendering(this.DocumentPath);
    }

    /// <summary>
    /// The session field is cleared before disposal, so a later load or selection opens a fresh
    /// session instead of reusing one being disposed. Disposal runs without being awaited.
    /// </summary>
    public void ClearRendering()
    {
        this.CancelRendering();
        var session = this.renderSession;
        this.renderSession = null;
        if (session is not null)
        {
            _ = ObserveSessionDisposalAsync(session);
        }
        this.Pages.Clear();
        this.PreviewImage = null;
        this.State = PdfPreviewDocumentState.Waiting;
        this.renderService.ClearDocument(this.DocumentPath);
    }

    [RelayCommand]
    private async Task SelectPageAsync(PdfPreviewPageViewModel? page)
    {
        if (page is null)
            return;

        this.SelectedPage = page;
        this.PreviewState = PdfThumbnailState.Loading;
        var context = this.EnsureActiveRenderingContext();

        try
        {
            this.renderSession ??= await this.renderSessionFactory.OpenAsync(this.DocumentPath, context.Token).ConfigureAwait(true);
            var renderedPage = await this.renderSession.RenderPageToFitAsync(page.PageIndex, PdfRenderSize.Preview, context.Token);
            // A preview finished for an older generation is dropped, so it cannot replace the
            // image of a newer selection.
            if (!this.IsCurrentRendering(context.Generation)) return;
            this.PreviewImage = PdfPreviewPageViewModel.CreateImageSource(renderedPage.ImageBytes);
            this.PreviewState = PdfThumbnailState.Ready;
        }
        catch (OperationCanceledException)
        {
            // A cancelled render keeps the previous image and only clears the state.
            if (!this.IsCurrentRendering(context.Generation)) return;
            this.PreviewState = PdfThumbnailState.NotLoaded;
        }
        catch
        {
            if (!this.IsCurrentRendering(context.Generation)) return;
            this.PreviewImage = null;
            this.PreviewState = PdfThumbnailState.Failed;
        }
    }

    /// <summary>
    /// The status texts are computed on each read, so raising change events is enough to show the
    /// new language.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(PageCountText));
        OnPropertyChanged(nameof(PreviewStatusText));

        foreach (var page in Pages)
        {
            page.RefreshLocalization();
        }
    }

    /// <summary>
    /// Cancel, dispose, replace and increment happen under one lock. A concurrent
    /// IsCurrentRendering call therefore never sees the new generation paired with the old source.
    /// </summary>
    private RenderingContext BeginRendering()
    {
        lock (this.renderingCancellationSync)
        {
            this.renderingCancellation.Cancel();
            this.renderingCancellation.Dispose();
            this.renderingCancellation = new CancellationTokenSource();
            this.renderingGeneration++;
            return new RenderingContext(this.renderingGeneration, this.renderingCancellation.Token);
        }
    }

    /// <summary>
    /// Returns the current generation and token unchanged while the source is live. After a cancel
    /// it builds a new source under a new number.
    /// </summary>
    private RenderingContext EnsureActiveRenderingContext()
    {
        lock (this.renderingCancellationSync)
        {
            if (this.renderingCancellation.IsCancellationRequested)
            {
                this.renderingCancellation.Dispose();
                this.renderingCancellation = new CancellationTokenSource();
                this.renderingGeneration++;
            }

            return new RenderingContext(this.renderingGeneration, this.renderingCancellation.Token);
        }
    }

    /// <summary>
    /// Both a matching generation and an uncancelled source are required, so work started just
    /// before a cancel is also treated as stale.
    /// </summary>
    private bool IsCurrentRendering(int generation)
    {
        lock (this.renderingCancellationSync)
        {
            return generation == this.renderingGeneration && !this.renderingCancellation.IsCancellationRequested;
        }
    }

    /// <summary>
    /// The task is never awaited by its caller, so errors from disposal are swallowed here and
    /// cannot go unobserved.
    /// </summary>
    private static async Task ObserveSessionDisposalAsync(BraroFen.Services.IPdfRenderSession session)
    {
        try
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private readonly record struct RenderingContext(int Generation, CancellationToken Token);
}

public sealed partial class PdfPreviewPageViewModel : BaseViewModel
{
    private readonly BraroFen.Services.IPdfRenderService renderService;
    /// <summary>
    /// When null, each small image is rendered through the render service by document path instead
    /// of through a shared session.
    /// </summary>
    private readonly BraroFen.Services.IPdfRenderSession? renderSession;
    private readonly BraroFen.Services.ILocalizationService localizationService;
    private readonly string documentPath;

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(StatusText))]
    private PdfThumbnailState thumbnailState;

    [ObservablePropertyAttribute]
    private ImageSource? thumbnailImage;

    public PdfPreviewPageViewModel(
        string documentPath,
        int pageIndex,
        BraroFen.Services.IPdfRenderService renderService,
        BraroFen.Services.ILocalizationService localizationService,
        BraroFen.Services.IPdfRenderSession? renderSession = null)
    {
        this.documentPath = documentPath;
        this.renderService = renderService;
        this.renderSession = renderSession;
        this.localizationService = localizationService;
        PageIndex = pageIndex;
    }

    public int PageIndex { get; }

    /// <summary>
    /// PageIndex counts from zero, while labels show pages counted from one.
    /// </summary>
    public int DisplayPageNumber => PageIndex + 1;

    public string PageLabel => localizationService.Format("Preview.Page.Label", DisplayPageNumber);

    public string StatusText => ThumbnailState switch
    {
        PdfThumbnailState.Loading => localizationService.GetString("Preview.Thumbnail.Loading"),
        PdfThumbnailState.Ready => localizationService.GetString("Preview.Thumbnail.Ready"),
        PdfThumbnailState.Failed => localizationService.GetString("Preview.Thumbnail.Failed"),
        _ => localizationService.GetString("Preview.Thumbnail.NotLoaded"),
    };

    /// <summary>
    /// No generation check happens here. The caller's token and its own checks decide whether the
    /// result still matters.
    /// </summary>
    public async Task LoadThumbnailAsync(CancellationToken cancellationToken)
    {
        ThumbnailState = PdfThumbnailState.Loading;

        try
        {
            var renderedPage = this.renderSession is null
                ? await this.renderService.RenderThumbnailAsync(
                    this.documentPath,
                    PageIndex,
                    PdfRenderSize.Thumbnail,
                    cancellationToken)
                : await this.renderSession.RenderPageToFitAsync(PageIndex, PdfRenderSize.Thumbnail, cancellationToken);

            ThumbnailImage = CreateImageSource(renderedPage.ImageBytes);
            ThumbnailState = PdfThumbnailState.Ready;
        }
        catch (OperationCanceledException)
        {
            ThumbnailState = PdfThumbnailState.NotLoaded;
        }
        catch
        {
            ThumbnailImage = null;
            ThumbnailState = PdfThumbnailState.Failed;
        }
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// OnLoad makes the bitmap read all bytes during EndInit, so the stream can be disposed on
    /// return. Freezing makes the image usable from other threads.
    /// </summary>
    public static ImageSource CreateImageSource(byte[] imageBytes)
    {
        using var stream = new MemoryStream(imageBytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}

/// <summary>
/// The label comes from the given key, and every instance shows the same disabled tooltip.
/// </summary>
public sealed class PlaceholderActionViewModel : ObservableObject
{
    private readonly ILocalizationService localizationService;
    private readonly string labelKey;

    public PlaceholderActionViewModel(string labelKey, ILocalizationService localizationService)
    {
        this.labelKey = labelKey;
        this.localizationService = localizationService;
    }

    public string Label => localizationService.GetString(labelKey);

    public string Tooltip => localizationService.GetString("Placeholder.Action.DisabledTooltip");

    /// <summary>
    /// Both texts are read from the service on each access, so raising change events updates them
    /// after a language switch.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Tooltip));
    }
}
