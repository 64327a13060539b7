/*
 * A view model for one page of a scanned document. It holds the user's adjustments (rotation,
 * corners, appearance, split mode, zoom) and shows the preview results that come back. Each
 * adjustment bumps an adjustment revision and calls the previewRequested callback. The callback's
 * owner delivers images through ApplyPreview or ApplyProgressivePreview, or reports failure
 * through MarkPreviewFailed. IsPreviewReady is true only when the applied preview's revision
 * matches the current one. A separate generation counter and the expected-revision checks in the
 * TryApply methods let callers discard results that arrived after the user changed something.
 */
using System.IO;

using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class DocumentCorrectionPageItemViewModel : BaseViewModel
{
    /// <summary>
    /// Zoom percentages: OnZoomPercentChanged clamps to the 25–200 range and falls back to 100 for
    /// non-finite values.
    /// </summary>
    private const double DefaultZoomPercent = 100;
    private const double MinimumZoomPercent = 25;
    private const double MaximumZoomPercent = 200;

    /// <summary>
    /// Normalized full-page corners in index order top-left, top-right, bottom-right, bottom-left,
    /// the same order GetCornerName uses for indexes 0 to 3.
    /// </summary>
    private static readonly IReadOnlyList<DocumentCorrectionPoint> DefaultCorners =
    [
        new DocumentCorrectionPoint(0.0, 0.0),
        new DocumentCorrectionPoint(1.0, 0.0),
        new DocumentCorrectionPoint(1.0, 1.0),
        new DocumentCorrectionPoint(0.0, 1.0)
    ];

    private readonly ILocalizationService localizationService;
    /// <summary>
    /// Callback that starts a preview for this item; user commands call it without awaiting, while
    /// retry and commit await it.
    /// </summary>
    private readonly Func<DocumentCorrectionPageItemViewModel, Task> previewRequested;
    /// <summary>
    /// Always exactly four points in 0..1 coordinates; the methods below replace entries in place
    /// rather than reassigning the list.
    /// </summary>
    private readonly List<DocumentCorrectionPoint> corners;
    /// <summary>
    /// True only after the user moves a corner or supplies corners; it decides whether
    /// CreateOverride sends corners and whether ApplyPreview may overwrite them with detected ones.
    /// </summary>
    private bool hasManualCorners;
    /// <summary>
    /// Increments on every user adjustment; compared with appliedPreviewRevision to tell whether
    /// the shown preview is current.
    /// </summary>
    private long adjustmentRevision;
    private long appliedPreviewRevision;
    /// <summary>
    /// Bumped by BeginPreviewGeneration so a caller can check whether its preview run is still the
    /// latest one.
    /// </summary>
    private long previewGeneration;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(IsPreviewReady))]
    private bool isPreviewLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(IsPreviewReady))]
    private bool isPreviewFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(IsPreviewReady))]
    private ImageSource? originalPreview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(IsPreviewReady))]
    private ImageSource? correctedPreview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private bool requiresReview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarning))]
    private string warningText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfidenceText))]
    private double confidence;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoDecisionText))]
    private DocumentCorrectionAppearance appliedAppearance;

    [ObservableProperty]
    private DocumentCorrectionAppearance selectedAppearance;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RotationText))]
    [NotifyPropertyChangedFor(nameof(PreviewRotationDegrees))]
    private int rotationQuarterTurns;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewRotationDegrees))]
    private int appliedRotationQuarterTurns;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SplitText))]
    private DocumentCorrectionSplitMode splitMode;

    [ObservableProperty]
    private bool canSplitFacingPages;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomScale))]
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    private double zoomPercent;

    public DocumentCorrectionPageItemViewModel(
        Guid sourceInputId,
        string sourcePath,
        int pageIndex,
        int sourcePageCount,
        ILocalizationService localizationService,
        Func<DocumentCorrectionPageItemViewModel, Task> previewRequested)
    {
        // Copy the shared defaults so that editing corners never mutates the static list.
        corners = [.. DefaultCorners];
        // Starting at -1 while adjustmentRevision starts at 0 keeps IsPreviewReady false until a
        // first full preview is applied.
        appliedPreviewRevision = -1;
        // Assigned to the field directly, so OnZoomPercentChanged does not run during
        // construction.
        zoomPercent = DefaultZoomPercent;
        SourceInputId = sourceInputId;
        SourcePath = sourcePath;
        PageIndex = pageIndex;
        // A page count of zero or less is treated as 1, which makes PageLabel show just the file
        // name.
        SourcePageCount = Math.Max(1, sourcePageCount);
        this.localizationService = localizationService;
        this.previewRequested = previewRequested;
        warningText = string.Empty;
    }

    public DocumentCorrectionPageKey Key => new(SourcePath, PageIndex);
    public Guid SourceInputId { get; }
    public string SourcePath { get; }
    public string SourceDisplayName => Path.GetFileName(SourcePath);
    public int PageIndex { get; }
    public int SourcePageCount { get; }
    /// <summary>
    /// Single-page sources show only the file name; otherwise the page number is 1-based, e.g.
    /// PageIndex 2 shows as page 3.
    /// </summary>
    public string PageLabel => SourcePageCount == 1
        ? SourceDisplayName
        : localizationService.Format("DocumentCorrection.Page.Label", SourceDisplayName, PageIndex + 1);

    /// <summary>
    /// Both images must be present, nothing loading or failed, and the applied revision equal to
    /// the current one; any adjustment made after the preview was requested makes this false.
    /// </summary>
    public bool IsPreviewReady
        => OriginalPreview is not null
           && CorrectedPreview is not null
           && !IsPreviewLoading
           && !IsPreviewFailed
           && AppliedPreviewRevision == AdjustmentRevision;

    public bool CanRetryPreview => IsPreviewFailed && !IsPreviewLoading;
    public bool HasWarning => !string.IsNullOrWhiteSpace(WarningText);

    public bool HasManualCorners => hasManualCorners;

    /// <summary>
    /// Revision counters are read through Interlocked so a thread other than the UI thread sees a
    /// whole 64-bit value.
    /// </summary>
    public long AdjustmentRevision => Interlocked.Read(ref adjustmentRevision);

    public long AppliedPreviewRevision => Interlocked.Read(ref appliedPreviewRevision);

    internal DocumentCorrectionPageResult? LastPreviewResult { get; private set; }

    public double ZoomScale => ZoomPercent / 100.0;

    public string ZoomText => localizationService.Format("DocumentCorrection.Preview.ZoomValue", Math.Round(ZoomPercent));

    /// <summary>
    /// Precedence is loading, then failed, then needs review, then ready or waiting; a page that
    /// needs review never reports ready.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (IsPreviewLoading)
            {
                return localizationService.GetString("DocumentCorrection.Page.Status.Analyzing");
            }

            if (IsPreviewFailed)
            {
                return localizationService.GetString("DocumentCorrection.Page.Status.Failed");
            }

            if (RequiresReview)
            {
                return localizationService.GetString("DocumentCorrection.Page.Status.Review");
            }

            return IsPreviewReady
                ? localizationService.GetString("DocumentCorrection.Page.Status.Ready")
                : localizationService.GetString("DocumentCorrection.Page.Status.Waiting");
        }
    }

    /// <summary>
    /// Confidence is clamped to 0..1 and shown as a rounded percentage, e.g. 0.873 gives 87.
    /// </summary>
    public string ConfidenceText => localizationService.Format(
        "DocumentCorrection.Preview.Confidence",
        Math.Round(Math.Clamp(Confidence, 0, 1) * 100));

    public string AutoDecisionText => localizationService.Format(
        "DocumentCorrection.Preview.AutoDecision",
        GetAppearanceLabel(AppliedAppearance));

    public string RotationText => localizationService.Format(
        "DocumentCorrection.Adjust.RotationValue",
        NormalizeQuarterTurns(RotationQuarterTurns) * 90);

    /// <summary>
    /// Rotation still to apply on top of the already rotated preview. For example, requested 1 and
    /// applied 3 gives -2, normalized to 2, so the view turns it 180 degrees until a new preview
    /// arrives.
    /// </summary>
    public double PreviewRotationDegrees
        => NormalizeQuarterTurns(RotationQuarterTurns - AppliedRotationQuarterTurns) * 90;

    public string SplitText => SplitMode switch
    {
        DocumentCorrectionSplitMode.SinglePage => localizationService.GetString("DocumentCorrection.Split.SinglePage"),
        DocumentCorrectionSplitMode.FacingPages => localizationService.GetString("DocumentCorrection.Split.FacingPages"),
        _ => localizationService.GetString("DocumentCorrection.Split.Auto")
    };

    public string TopLeftCornerName => localizationService.GetString("DocumentCorrection.Corner.TopLeft");
    public string TopRightCornerName => localizationService.GetString("DocumentCorrection.Corner.TopRight");
    public string BottomRightCornerName => localizationService.GetString("DocumentCorrection.Corner.BottomRight");
    public string BottomLeftCornerName => localizationService.GetString("DocumentCorrection.Corner.BottomLeft");

    public IReadOnlyList<DocumentCorrectionPoint> Corners => corners;

    /// <summary>
    /// Corners are sent only when set manually; null leaves corner detection to the processor even
    /// if detected corners are displayed.
    /// </summary>
    public DocumentCorrectionPageOverride CreateOverride()
        => new(
            NormalizeQuarterTurns(RotationQuarterTurns),
            SelectedAppearance,
            hasManualCorners ? [.. corners] : null,
            SplitMode);

    public DocumentCorrectionPoint GetCorner(int index)
        => index is < 0 or > 3
            ? throw new ArgumentOutOfRangeException(nameof(index))
            : corners[index];

    public string GetCornerName(int index)
        => index switch
        {
            0 => TopLeftCornerName,
            1 => TopRightCornerName,
            2 => BottomRightCornerName,
            3 => BottomLeftCornerName,
            _ => throw new ArgumentOutOfRangeException(nameof(index))
        };

    public string GetCornerValueText(int index)
    {
        var corner = GetCorner(index);
        return localizationService.Format(
            "DocumentCorrection.Corner.Value",
            Math.Round(corner.X * 100),
            Math.Round(corner.Y * 100));
    }

    public void SetCorner(int index, double x, double y)
    {
        if (index is < 0 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Out-of-range inputs are clamped rather than rejected, e.g. x 1.2 becomes 1.
        corners[index] = new DocumentCorrectionPoint(Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        // Marks the corners as manual before bumping the revision, so a preview started from this
        // change sends the corners in its override.
        SetHasManualCorners(true);
        IncrementAdjustmentRevision();
        OnPropertyChanged(nameof(Corners));
        OnPropertyChanged(nameof(StatusText));
    }

    public bool TryApplyManualCorners(IReadOnlyList<DocumentCorrectionPoint> sourceCorners, long expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(sourceCorners);
        // Input is validated before the revision check, so malformed corners throw even when the
        // revision is stale.
        if (sourceCorners.Count != DefaultCorners.Count
            || sourceCorners.Any(point => !point.IsNormalized))
        {
            throw new ArgumentException("Exactly four normalized page corners are required.", nameof(sourceCorners));
        }

        // Optimistic check: if the user adjusted anything since the caller read the revision, the
        // corners are not applied and false is returned.
        if (AdjustmentRevision != expectedRevision)
        {
            return false;
        }

        corners.Clear();
        corners.AddRange(sourceCorners);
        SetHasManualCorners(true);
        IncrementAdjustmentRevision();
        OnPropertyChanged(nameof(Corners));
        OnPropertyChanged(nameof(StatusText));
        return true;
    }

    /// <summary>
    /// Same revision guard as TryApplyManualCorners; on success the rotation is normalized, e.g. -1
    /// becomes 3, and the revision advances.
    /// </summary>
    public bool TryApplyRotation(int sourceRotationQuarterTurns, long expectedRevision)
    {
        if (AdjustmentRevision != expectedRevision)
        {
            return false;
        }

        RotationQuarterTurns = NormalizeQuarterTurns(sourceRotationQuarterTurns);
        IncrementAdjustmentRevision();
        return true;
    }

    /// <summary>
    /// Call at the start of a preview run, keep the returned value, and test it with
    /// IsCurrentPreviewGeneration before applying results.
    /// </summary>
    internal long BeginPreviewGeneration() => Interlocked.Increment(ref previewGeneration);

    internal bool IsCurrentPreviewGeneration(long generation)
        => Interlocked.Read(ref previewGeneration) == generation;

    /// <summary>
    /// Awaitable counterpart to the fire-and-forget refresh the commands use.
    /// </summary>
    public Task CommitManualChangeAsync() => previewRequested(this);

    /// <summary>
    /// Applies a finished preview. Callers should pass the revision and rotation they captured when
    /// starting, so that the preview is marked ready only if no adjustment happened in between.
    /// </summary>
    public void ApplyPreview(
        ImageSource original,
        ImageSource corrected,
        DocumentCorrectionPageResult result,
        string warnings,
        int? appliedRotationQuarterTurns = null,
        long? appliedAdjustmentRevision = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(corrected);
        ArgumentNullException.ThrowIfNull(result);

        OriginalPreview = original;
        CorrectedPreview = corrected;
        // Without an explicit value, the current rotation is assumed to be baked into the images,
        // which makes PreviewRotationDegrees zero.
        AppliedRotationQuarterTurns = NormalizeQuarterTurns(
            appliedRotationQuarterTurns ?? RotationQuarterTurns);
        Confidence = result.Confidence;
        LastPreviewResult = result;
        RequiresReview = result.RequiresReview;
        WarningText = warnings;
        AppliedAppearance = result.SelectedAppearance;
        // Splitting is offered when the result was split or any warning key mentions facing pages
        // or splitting, compared case-insensitively.
        CanSplitFacingPages = result.WasSplit || result.WarningKeys.Any(key =>
            key.Contains("Facing", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Split", StringComparison.OrdinalIgnoreCase));
        // Detected corners replace the displayed ones only when the user has not placed corners
        // and the result has four normalized points; hasManualCorners stays false, so they are not
        // sent back as an override.
        if (!hasManualCorners && result.Corners.Count == DefaultCorners.Count
            && result.Corners.All(point => point.IsNormalized))
        {
            corners.Clear();
            corners.AddRange(result.Corners);
            OnPropertyChanged(nameof(Corners));
        }

        // Records which adjustment revision these images reflect; IsPreviewReady compares it
        // against the current revision.
        Interlocked.Exchange(ref appliedPreviewRevision, appliedAdjustmentRevision ?? AdjustmentRevision);
        OnPropertyChanged(nameof(AppliedPreviewRevision));
        IsPreviewFailed = false;
        IsPreviewLoading = false;
        OnPropertyChanged(nameof(IsPreviewReady));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Shows intermediate images without a result. The applied revision is set to -1 so the page is
    /// not reported ready, and IsPreviewLoading is left as it is.
    /// </summary>
    public void ApplyProgressivePreview(
        ImageSource original,
        ImageSource corrected,
        int appliedRotationQuarterTurns)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(corrected);

        OriginalPreview = original;
        CorrectedPreview = corrected;
        AppliedRotationQuarterTurns = NormalizeQuarterTurns(appliedRotationQuarterTurns);
        Interlocked.Exchange(ref appliedPreviewRevision, -1);
        OnPropertyChanged(nameof(AppliedPreviewRevision));
        IsPreviewFailed = false;
        OnPropertyChanged(nameof(IsPreviewReady));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Earlier images are kept, but IsPreviewFailed makes IsPreviewReady false and enables retry;
    /// the page is also flagged for review.
    /// </summary>
    public void MarkPreviewFailed(string warning)
    {
        LastPreviewResult = null;
        WarningText = warning;
        IsPreviewFailed = true;
        IsPreviewLoading = false;
        RequiresReview = true;
    }

    internal void UpdateLocalizedWarning(string warning)
    {
        WarningText = warning;
    }

    /// <summary>
    /// Raises every property built from localized strings; Corners is raised as well, so bindings
    /// that derive from the corner list re-evaluate.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ConfidenceText));
        OnPropertyChanged(nameof(AutoDecisionText));
        OnPropertyChanged(nameof(RotationText));
        OnPropertyChanged(nameof(SplitText));
        OnPropertyChanged(nameof(TopLeftCornerName));
        OnPropertyChanged(nameof(TopRightCornerName));
        OnPropertyChanged(nameof(BottomRightCornerName));
        OnPropertyChanged(nameof(BottomLeftCornerName));
        OnPropertyChanged(nameof(ZoomText));
        OnPropertyChanged(nameof(Corners));
    }

    [RelayCommand]
    private void RotateLeft()
    {
        // The revision is incremented before the refresh request, so the request sees the new
        // revision and older previews no longer count as ready.
        RotationQuarterTurns = NormalizeQuarterTurns(RotationQuarterTurns - 1);
        IncrementAdjustmentRevision();
        RequestPreviewRefresh();
    }

    [RelayCommand]
    private void RotateRight()
    {
        RotationQuarterTurns = NormalizeQuarterTurns(RotationQuarterTurns + 1);
        IncrementAdjustmentRevision();
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Drops manual corners back to the full-page defaults; the next preview may then replace them
    /// with detected corners.
    /// </summary>
    [RelayCommand]
    private void UseAutomaticCorners()
    {
        SetHasManualCorners(false);
        corners.Clear();
        corners.AddRange(DefaultCorners);
        IncrementAdjustmentRevision();
        OnPropertyChanged(nameof(Corners));
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Setting SelectedAppearance here also runs OnSelectedAppearanceChanged whenever it was not
    /// already Auto, which bumps the revision and requests a preview on its own before the steps
    /// below.
    /// </summary>
    [RelayCommand]
    private void ResetAdjustments()
    {
        SetHasManualCorners(false);
        corners.Clear();
        corners.AddRange(DefaultCorners);
        RotationQuarterTurns = 0;
        SelectedAppearance = DocumentCorrectionAppearance.Auto;
        SplitMode = DocumentCorrectionSplitMode.Auto;
        IncrementAdjustmentRevision();
        OnPropertyChanged(nameof(Corners));
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Switches only between single and facing pages; from Auto the first toggle picks facing
    /// pages.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSplitFacingPages))]
    private void ToggleFacingPages()
    {
        SplitMode = SplitMode == DocumentCorrectionSplitMode.FacingPages
            ? DocumentCorrectionSplitMode.SinglePage
            : DocumentCorrectionSplitMode.FacingPages;
        IncrementAdjustmentRevision();
        RequestPreviewRefresh();
    }

    [RelayCommand(CanExecute = nameof(CanRetryPreview))]
    private async Task RetryPreviewAsync()
    {
        await previewRequested(this);
    }

    private string GetAppearanceLabel(DocumentCorrectionAppearance appearance)
        => appearance switch
        {
            DocumentCorrectionAppearance.Color => localizationService.GetString("DocumentCorrection.Appearance.Color"),
            DocumentCorrectionAppearance.Grayscale => localizationService.GetString("DocumentCorrection.Appearance.Grayscale"),
            DocumentCorrectionAppearance.BlackAndWhite => localizationService.GetString("DocumentCorrection.Appearance.BlackAndWhite"),
            _ => localizationService.GetString("DocumentCorrection.Appearance.Auto")
        };

    /// <summary>
    /// The C# remainder keeps the dividend's sign, so negatives are shifted up, e.g. -1 % 4 is -1,
    /// which becomes 3.
    /// </summary>
    private static int NormalizeQuarterTurns(int value)
    {
        var normalized = value % 4;
        return normalized < 0 ? normalized + 4 : normalized;
    }

    /// <summary>
    /// The task is discarded, so the command returns without waiting for the preview.
    /// </summary>
    private void RequestPreviewRefresh()
    {
        _ = previewRequested(this);
    }

    /// <summary>
    /// Raises HasManualCorners only on an actual change.
    /// </summary>
    private void SetHasManualCorners(bool value)
    {
        if (hasManualCorners == value)
        {
            return;
        }

        hasManualCorners = value;
        OnPropertyChanged(nameof(HasManualCorners));
    }

    /// <summary>
    /// Every dependent flag is raised here because IsPreviewReady and StatusText depend on the
    /// revision comparison.
    /// </summary>
    private void IncrementAdjustmentRevision()
    {
        Interlocked.Increment(ref adjustmentRevision);
        OnPropertyChanged(nameof(AdjustmentRevision));
        OnPropertyChanged(nameof(IsPreviewReady));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// CanRetryPreview is derived from both loading and failed, so both change handlers refresh it
    /// and the retry command's CanExecute.
    /// </summary>
    partial void OnIsPreviewLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRetryPreview));
        RetryPreviewCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsPreviewFailedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRetryPreview));
        RetryPreviewCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Appearance changes count as adjustments and start a new preview.
    /// </summary>
    partial void OnSelectedAppearanceChanged(DocumentCorrectionAppearance value)
    {
        IncrementAdjustmentRevision();
        RequestPreviewRefresh();
    }

    partial void OnCanSplitFacingPagesChanged(bool value)
    {
        ToggleFacingPagesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Non-finite values reset to 100. Out-of-range values are clamped, e.g. 300 becomes 200, and
    /// that assignment re-enters this handler with an in-range value. The 0.001 tolerance prevents
    /// setting the same value again.
    /// </summary>
    partial void OnZoomPercentChanged(double value)
    {
        if (!double.IsFinite(value))
        {
            ZoomPercent = DefaultZoomPercent;
            return;
        }

        var clamped = Math.Clamp(value, MinimumZoomPercent, MaximumZoomPercent);
        if (Math.Abs(clamped - value) > 0.001)
        {
            ZoomPercent = clamped;
        }
    }
}
