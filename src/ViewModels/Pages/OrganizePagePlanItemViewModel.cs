/*
 * Holds one page of an organize plan for display: it copies the page's source path, index,
 * original number and rotation from an OrganizePagePlanItem, and ToPlanItem builds a new item from
 * those values with the current rotation. Label, rotation and status texts are computed from
 * localizationService on every read, so they only refresh when change notifications are raised.
 * LoadThumbnailAsync asks renderService for a thumbnail and moves ThumbnailState from Loading to
 * Ready, NotLoaded or Failed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class OrganizePagePlanItemViewModel : BaseViewModel
{
    private readonly IPdfRenderService renderService;
    private readonly ILocalizationService localizationService;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RotationText), nameof(RotationDegrees))]
    private PdfPageRotation rotation;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private PdfThumbnailState thumbnailState;

    [ObservableProperty]
    private ImageSource? thumbnailImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageLabel))]
    private int displayOrder;

    public OrganizePagePlanItemViewModel(
        OrganizePagePlanItem page,
        int displayOrder,
        IPdfRenderService renderService,
        ILocalizationService localizationService)
    {
        // Backing fields are assigned directly, so no change notifications fire while the item is
        // being built.
        SourcePath = page.SourcePath;
        SourcePageIndex = page.SourcePageIndex;
        OriginalPageNumber = page.OriginalPageNumber;
        rotation = page.Rotation;
        this.displayOrder = displayOrder;
        this.renderService = renderService;
        this.localizationService = localizationService;
    }

    public string SourcePath { get; }

    public int SourcePageIndex { get; }

    public int OriginalPageNumber { get; }

    public string PageLabel => localizationService.Format("Organize.Page.Label", DisplayOrder, OriginalPageNumber);

    /// <summary>
    /// No rotation gets its own text; any other value passes its integer angle, such as 90, to the
    /// format string.
    /// </summary>
    public string RotationText => Rotation == PdfPageRotation.None
        ? localizationService.GetString("Organize.Page.Rotation.None")
        : localizationService.Format("Organize.Page.Rotation.Angle", (int)Rotation);

    public int RotationDegrees => (int)Rotation;

    public string StatusText => ThumbnailState switch
    {
        PdfThumbnailState.Loading => localizationService.GetString("Preview.Thumbnail.Loading"),
        PdfThumbnailState.Ready => localizationService.GetString("Preview.Thumbnail.Ready"),
        PdfThumbnailState.Failed => localizationService.GetString("Preview.Thumbnail.Failed"),
        _ => localizationService.GetString("Preview.Thumbnail.NotLoaded")
    };

    public OrganizePagePlanItem ToPlanItem()
    {
        return new OrganizePagePlanItem(SourcePath, SourcePageIndex, OriginalPageNumber, Rotation);
    }

    public void RotateBy(int degrees)
    {
        // The current angle plus the step goes through NormalizeRotation, so 270 plus 90 hands it
        // 360 rather than storing that sum.
        Rotation = OrganizePagePlanItem.NormalizeRotation((int)Rotation + degrees);
    }

    public async Task LoadThumbnailAsync(CancellationToken cancellationToken)
    {
        // Set before the await so StatusText shows loading while the render runs.
        ThumbnailState = PdfThumbnailState.Loading;
        try
        {
            var thumbnail = await renderService.RenderThumbnailAsync(
                SourcePath,
                SourcePageIndex,
                PdfRenderSize.Thumbnail,
                cancellationToken);
            ThumbnailImage = PdfPreviewPageViewModel.CreateImageSource(thumbnail.ImageBytes);
            ThumbnailState = PdfThumbnailState.Ready;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves ThumbnailImage as it was and resets the state rather than
            // reporting a failure.
            ThumbnailState = PdfThumbnailState.NotLoaded;
        }
        catch
        {
            // Any other error clears the image and is swallowed, so callers never see it thrown.
            ThumbnailImage = null;
            ThumbnailState = PdfThumbnailState.Failed;
        }
    }

    /// <summary>
    /// RotationDegrees is left out because it does not depend on the language.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(RotationText));
        OnPropertyChanged(nameof(StatusText));
    }
}
