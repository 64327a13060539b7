/*
 * View model for one planned split output part. It copies the number, range label, page count and
 * path from the plan at construction, and formats the localized title and page-count text on
 * demand.
 */
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class SplitOutputPartViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;

    public SplitOutputPartViewModel(
        PdfSplitPartPlan part,
        ILocalizationService localizationService)
    {
        this.localizationService = localizationService;
        PartNumber = part.PartNumber;
        RangeLabel = part.RangeLabel;
        PageCount = part.PageNumbers.Count;
        OutputPath = part.OutputPath;
    }

    public int PartNumber { get; }

    public string RangeLabel { get; }

    public int PageCount { get; }

    public string OutputPath { get; }

    public string Title => localizationService.Format("Split.Part.Title", PartNumber, RangeLabel);

    public string PageCountText => localizationService.Format("Split.Part.PageCount", PageCount);

    /// <summary>
    /// Notifies only the two localized properties; the copied values do not change after
    /// construction.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PageCountText));
    }
}
