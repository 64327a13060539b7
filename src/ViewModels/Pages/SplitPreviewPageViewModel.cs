/*
 * Holds one page's entry in a split preview: its 1-based page number, a selection flag and a
 * thumbnail that is rendered on demand. LoadThumbnailAsync moves ThumbnailState to Loading and
 * then to Ready, NotLoaded or Failed, and each state change also re-raises the localized
 * StatusText. RefreshLocalization re-raises the label and status after a language change.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class SplitPreviewPageViewModel : BaseViewModel
{
    private readonly IPdfRenderService renderService;
    private readonly ILocalizationService localizationService;
    private readonly string documentPath;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private PdfThumbnailState thumbnailState;

    [ObservableProperty]
    private ImageSource? thumbnailImage;

    public SplitPreviewPageViewModel(
        string documentPath,
        int pageNumber,
        IPdfRenderService renderService,
        ILocalizationService localizationService)
    {
        this.documentPath = documentPath;
        this.renderService = renderService;
        this.localizationService = localizationService;
        PageNumber = pageNumber;
    }

    public int PageNumber { get; }

    /// <summary>
    /// The renderer takes a 0-based index, so page 1 maps to index 0.
    /// </summary>
    public int PageIndex => PageNumber - 1;

    public string PageLabel => localizationService.Format("Preview.Page.Label", PageNumber);

    public string StatusText => ThumbnailState switch
    {
        PdfThumbnailState.Loading => localizationService.GetString("Preview.Thumbnail.Loading"),
        PdfThumbnailState.Ready => localizationService.GetString("Preview.Thumbnail.Ready"),
        PdfThumbnailState.Failed => localizationService.GetString("Preview.Thumbnail.Failed"),
        _ => localizationService.GetString("Preview.Thumbnail.NotLoaded")
    };

    public async Task LoadThumbnailAsync(CancellationToken cancellationToken)
    {
        ThumbnailState = PdfThumbnailState.Loading;

        try
        {
            // The continuation stays on the captured context, so the image and state setters raise
            // their change notifications there.
            var result = await renderService
                .RenderThumbnailAsync(documentPath, PageIndex, PdfRenderSize.Thumbnail, cancellationToken)
                .ConfigureAwait(true);
            ThumbnailImage = PdfPreviewPageViewModel.CreateImageSource(result.ImageBytes);
            ThumbnailState = PdfThumbnailState.Ready;
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes back to NotLoaded rather than Failed, so the page can be loaded
            // again later; any earlier image is left in place.
            ThumbnailState = PdfThumbnailState.NotLoaded;
        }
        catch
        {
            // A failed render clears the image so a stale thumbnail is not shown with the failed
            // status.
            ThumbnailImage = null;
            ThumbnailState = PdfThumbnailState.Failed;
        }
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(StatusText));
    }
}
