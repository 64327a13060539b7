/*
 * Runs a page that imports one PDF, collects stamp settings, keeps a rendered preview of the
 * stamped page current, and writes the result through the visual mark service while reporting
 * progress to the batch queue. Importing validates the file, fills the output folder and a
 * generated file name, checks for a likely digital signature, then loads the first preview. Every
 * settings change goes through a property hook that re-evaluates validation and the commands and
 * schedules a preview. The preview is drawn in one of two ways. A delayed full-size render is
 * discarded once a newer request or a generation bump replaces it. A low-resolution loop runs
 * while a preview drag is active, bracketed by BeginPreviewInteraction and EndPreviewInteraction
 * or CancelPreviewInteraction. ApplyAsync confirms any replacement first, then enqueues, runs and
 * records the outcome.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class SignWatermarkPageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    /// <summary>
    /// Delay used for preview refreshes. Each delayed refresh waits this long on its own token, and
    /// the next refresh cancels that token, so a burst of slider changes leads to one render with
    /// the last values.
    /// </summary>
    private static readonly TimeSpan PreviewRefreshDelay = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// Size requested for the settled preview, for both the marked and the plain source render.
    /// Each side is three times the interactive size (240 × 3 = 720, 320 × 3 = 960).
    /// </summary>
    private static readonly PdfRenderSize VisualMarkPreviewRenderSize = new(720, 960);
    /// <summary>
    /// Size used only by the drag loop. It has one ninth of the pixels of the settled size.
    /// </summary>
    private static readonly PdfRenderSize InteractiveVisualMarkPreviewRenderSize = new(240, 320);

    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly IPdfFileValidationService validationService;
    private readonly IPdfVisualMarkService visualMarkService;
    private readonly IPdfVisualMarkPreviewService visualMarkPreviewService;
    private readonly IBatchQueueService batchQueueService;
    private readonly ISettingsService settingsService;
    /// <summary>
    /// Token of the standard render that currently owns the preview. RenderCurrentPreviewAsync
    /// compares references against it to decide whether its result may be shown.
    /// BeginPreviewInteraction reads whether it is non-null to learn that a render was still in
    /// flight.
    /// </summary>
    private CancellationTokenSource? previewCancellation;
    /// <summary>
    /// Token of the running drag loop. It is cleared only by the loop that created it, and only
    /// when the field still points at that loop's token.
    /// </summary>
    private CancellationTokenSource? previewInteractionCancellation;
    /// <summary>
    /// Counter raised by every new render and by every cancel or reset. A standard render captures
    /// the value and drops its result if the counter has moved. Reads and writes use Interlocked
    /// and Volatile.
    /// </summary>
    private long previewGeneration;
    /// <summary>
    /// Set when a change arrives during a drag, or when a drag interrupts a standard render.
    /// EndPreviewInteraction then knows it must draw a full-size preview.
    /// </summary>
    private bool previewInteractionRefreshPending;
    /// <summary>
    /// Flag of 0 or 1 meaning that the drag loop should draw one more frame. Many changes set it to
    /// 1 and the loop clears it with one Exchange, so they collapse into a single frame.
    /// </summary>
    private int previewInteractionFramePending;
    /// <summary>
    /// Flag of 0 or 1 taken with CompareExchange, so at most one drag loop runs at a time.
    /// </summary>
    private int previewInteractionRenderLoopActive;
    /// <summary>
    /// Exists only while ApplyAsync runs. Both CancelApply and the cancel callback registered with
    /// the queue signal it.
    /// </summary>
    private CancellationTokenSource? applyCancellation;
    /// <summary>
    /// The name this class last generated. It is compared, ignoring case, with OutputFileName to
    /// tell whether the user has typed a name of their own.
    /// </summary>
    private string generatedOutputFileName = string.Empty;
    /// <summary>
    /// Default mark text in the current language. RefreshLocalization replaces MarkText only while
    /// it still equals this value.
    /// </summary>
    private string localizedDefaultMarkText = string.Empty;

    /// <summary>
    /// The single imported PDF, or null. An entry that failed validation is also stored here, so
    /// HasSourceFile can be true while IsInputReadyForNextStep is false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceFile))]
    [NotifyPropertyChangedFor(nameof(IsInputReadyForNextStep))]
    [NotifyPropertyChangedFor(nameof(SourceDisplayName))]
    [NotifyPropertyChangedFor(nameof(SourceDetailText))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSourceCommand))]
    private PdfFileItem? sourceFile;

    /// <summary>
    /// A frozen bitmap from CreateBitmapImage. Null means no preview, which happens after a reset
    /// or an invalid import.
    /// </summary>
    [ObservableProperty]
    private ImageSource? previewImage;

    /// <summary>
    /// Width and height of the last full-size render, always at least 1. They go back to 612 × 792
    /// when there is no preview.
    /// </summary>
    [ObservableProperty]
    private int previewPixelWidth = 612;

    [ObservableProperty]
    private int previewPixelHeight = 792;

    /// <summary>
    /// True between BeginPreviewInteraction and EndPreviewInteraction or CancelPreviewInteraction.
    /// While it is true, SchedulePreviewRefresh feeds the drag loop instead of the standard render.
    /// </summary>
    [ObservableProperty]
    private bool isPreviewInteractionActive;

    /// <summary>
    /// Turned on by BeginPreviewInteraction on request. It is turned off when a full-size render
    /// succeeds or fails, or at the end of a drag that left nothing to redraw.
    /// </summary>
    [ObservableProperty]
    private bool isPreviewInteractionFeedbackVisible;

    /// <summary>
    /// Set at import from PdfSignatureHintDetector, and cleared by a reset or an invalid import.
    /// </summary>
    [ObservableProperty]
    private bool hasSignatureRisk;

    /// <summary>
    /// Its change hook also adjusts the default rotation and regenerates an untouched output name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OperationDescription))]
    [NotifyPropertyChangedFor(nameof(OperationPlanDescription))]
    [NotifyPropertyChangedFor(nameof(IsWatermark))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private ConvertOptionViewModel<PdfVisualMarkOperation> selectedOperationOption;

    /// <summary>
    /// Text or image mark. It decides which of MarkText and ImagePath must be filled for Apply and
    /// for the marked preview.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTextMark))]
    [NotifyPropertyChangedFor(nameof(IsImageMark))]
    [NotifyPropertyChangedFor(nameof(MarkKindDescription))]
    [NotifyPropertyChangedFor(nameof(MarkFlowDetail))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private ConvertOptionViewModel<PdfVisualMarkKind> selectedMarkKindOption;

    /// <summary>
    /// Blank text blocks Apply and the marked preview only when the mark kind is Text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string markText = string.Empty;

    /// <summary>
    /// Path of the stamp image. A blank path and a path that does not exist give different
    /// validation messages.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedImage))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearImageCommand))]
    private string imagePath = string.Empty;

    /// <summary>
    /// The default is BottomRight, which is also the fallback used by CreateRequest when nothing is
    /// selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarkFlowDetail))]
    [NotifyPropertyChangedFor(nameof(IsTilePlacement))]
    [NotifyPropertyChangedFor(nameof(IsCustomPlacement))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private ConvertOptionViewModel<PdfVisualMarkPlacement> selectedPlacementOption;

    /// <summary>
    /// Its Hex value goes into the request. When no colour is selected, the first colour's hex is
    /// used instead.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private VisualMarkColorOptionViewModel selectedMarkColorOption;

    /// <summary>
    /// Valid from 1 to 100. A value outside that range disables Apply and makes the preview show
    /// the unmarked page.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private double opacityPercent = 55;

    /// <summary>
    /// Valid from 10 to 400, with the same effect on Apply and the preview as opacity.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private double scalePercent = 100;

    /// <summary>
    /// Rounded to whole degrees in the request. This page does not limit its range.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private double rotationDegrees;

    /// <summary>
    /// Valid from 60 to 220. CreateRequest clamps it as well before rounding.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TileSpacingLabel))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private double tileSpacingPercent = 100;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool makeTextSelectable;

    /// <summary>
    /// Position in percent of the page, from 0 to 100. It is clamped both when set from the preview
    /// and when the request is built. The default 50 is the middle.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private double customXPercent = 50;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private double customYPercent = 50;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRangeSelection))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private ConvertOptionViewModel<PdfVisualMarkPageSelectionMode> selectedPageSelectionOption;

    /// <summary>
    /// Parsed by PageRangeSpec against the source page count. It matters only when the page range
    /// mode is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string pageRangeText = "1-end";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LayerDescription))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private ConvertOptionViewModel<PdfVisualMarkLayer> selectedLayerOption;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string outputFolder = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string outputFileName = string.Empty;

    /// <summary>
    /// Disables Apply and the two clear commands and enables Cancel for the length of one
    /// ApplyAsync call.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSourceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearImageCommand))]
    private bool isRunning;

    /// <summary>
    /// These four texts are filled in the constructor from localized keys, so they are never null.
    /// </summary>
    [ObservableProperty]
    private string sourceStatusText;

    [ObservableProperty]
    private string validationMessage;

    [ObservableProperty]
    private string statusText;

    [ObservableProperty]
    private string resultSummary;

    /// <summary>
    /// Ranges from 0 to 100. During a run it only rises, because each report is passed through
    /// Math.Max.
    /// </summary>
    [ObservableProperty]
    private double progressValue;

    /// <summary>
    /// Only localization is required. Every other service falls back to a default implementation
    /// when null, except settingsService, which stays null. A null settings service changes how
    /// output names are formatted and is passed on as null to the folder resolver and to both
    /// guards.
    /// </summary>
    public SignWatermarkPageViewModel(
        ILocalizationService localizationService,
        IDialogService? dialogService = null,
        IPdfFileValidationService? validationService = null,
        IPdfRenderService? renderService = null,
        IPdfVisualMarkService? visualMarkService = null,
        IBatchQueueService? batchQueueService = null,
        ISettingsService? settingsService = null,
        IPdfVisualMarkPreviewService? visualMarkPreviewService = null)
        : base(
            localizationService,
            "Navigation.SignWatermark",
            "Page.SignWatermark.Description",
            "Page.SignWatermark.Empty.Title",
            "Page.SignWatermark.Empty.Description",
            new[] { "SignWatermark.Action.OpenPdf", "SignWatermark.Action.Apply" })
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService ?? new WpfDialogService();
        this.validationService = validationService ?? new PdfFileValidationService();
        // The default mark service is built with the same validation service instance that this
        // page uses.
        this.visualMarkService = visualMarkService ?? new PdfVisualMarkService(this.validationService);
        this.visualMarkPreviewService = visualMarkPreviewService ?? new PdfVisualMarkPreviewService();
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.settingsService = settingsService;

        // Stored so that RefreshLocalization can recognise text the user has not changed.
        localizedDefaultMarkText = localizationService.GetString("SignWatermark.Text.Default");
        // Writing the backing field directly skips OnMarkTextChanged, so no preview is scheduled
        // while the object is still being built.
        markText = localizedDefaultMarkText;

        // The order in each option list matters, because the defaults below are chosen by index.
        OperationOptions = new ObservableCollection<ConvertOptionViewModel<PdfVisualMarkOperation>>
        {
            new(PdfVisualMarkOperation.VisualSignature, "SignWatermark.Operation.VisualSignature", localizationService, "SignWatermark.Operation.VisualSignature.Description"),
            new(PdfVisualMarkOperation.Watermark, "SignWatermark.Operation.Watermark", localizationService, "SignWatermark.Operation.Watermark.Description")
        };

        MarkKindOptions = new ObservableCollection<ConvertOptionViewModel<PdfVisualMarkKind>>
        {
            new(PdfVisualMarkKind.Text, "SignWatermark.Kind.Text", localizationService, "SignWatermark.Kind.Text.Description"),
            new(PdfVisualMarkKind.Image, "SignWatermark.Kind.Image", localizationService, "SignWatermark.Kind.Image.Description")
        };

        // The first colour is the default selection and matches the hex fallback in CreateRequest.
        MarkColorOptions = new ObservableCollection<VisualMarkColorOptionViewModel>
        {
            new("SignWatermark.Color.Blue", "#13598F", localizationService),
            new("SignWatermark.Color.Red", "#D32F2F", localizationService),
            new("SignWatermark.Color.Black", "#111827", localizationService),
            new("SignWatermark.Color.Gray", "#64748B", localizationService),
            new("SignWatermark.Color.Green", "#15803D", localizationService)
        };

        // Index 3 of this list is BottomRight, which is selected as the default below.
        PlacementOptions = new ObservableCollection<ConvertOptionViewModel<PdfVisualMarkPlacement>>
        {
            new(PdfVisualMarkPlacement.TopLeft, "SignWatermark.Placement.TopLeft", localizationService),
            new(PdfVisualMarkPlacement.TopRight, "SignWatermark.Placement.TopRight", localizationService),
            new(PdfVisualMarkPlacement.BottomLeft, "SignWatermark.Placement.BottomLeft", localizationService),
            new(PdfVisualMarkPlacement.BottomRight, "SignWatermark.Placement.BottomRight", localizationService),
            new(PdfVisualMarkPlacement.Center, "SignWatermark.Placement.Center", localizationService),
            new(PdfVisualMarkPlacement.Custom, "SignWatermark.Placement.Custom", localizationService),
            new(PdfVisualMarkPlacement.TilePage, "SignWatermark.Placement.TilePage", localizationService)
        };

        PageSelectionOptions = new ObservableCollection<ConvertOptionViewModel<PdfVisualMarkPageSelectionMode>>
        {
            new(PdfVisualMarkPageSelectionMode.AllPages, "SignWatermark.Pages.All", localizationService),
            new(PdfVisualMarkPageSelectionMode.PageRange, "SignWatermark.Pages.Range", localizationService)
        };

        LayerOptions = new ObservableCollection<ConvertOptionViewModel<PdfVisualMarkLayer>>
        {
            new(PdfVisualMarkLayer.InFront, "SignWatermark.Layer.InFront", localizationService, "SignWatermark.Layer.InFront.Description"),
            new(PdfVisualMarkLayer.Behind, "SignWatermark.Layer.Behind", localizationService, "SignWatermark.Layer.Behind.Description")
        };

        // The defaults are assigned to backing fields, so none of the change hooks run. That means
        // no rotation swap, no output name and no preview. The choices are VisualSignature, Text,
        // the first colour, BottomRight, AllPages and InFront.
        selectedOperationOption = OperationOptions[0];
        selectedMarkKindOption = MarkKindOptions[0];
        selectedMarkColorOption = MarkColorOptions[0];
        selectedPlacementOption = PlacementOptions[3];
        selectedPageSelectionOption = PageSelectionOptions[0];
        selectedLayerOption = LayerOptions[0];
        // The folder resolver receives the settings service, which may be null.
        outputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        sourceStatusText = localizationService.GetString("SignWatermark.Status.SelectPdf");
        validationMessage = localizationService.GetString("SignWatermark.Validation.SelectPdf");
        statusText = localizationService.GetString("SignWatermark.Status.Ready");
        resultSummary = localizationService.GetString("SignWatermark.Result.Empty");
    }

    public ObservableCollection<ConvertOptionViewModel<PdfVisualMarkOperation>> OperationOptions { get; }

    public ObservableCollection<ConvertOptionViewModel<PdfVisualMarkKind>> MarkKindOptions { get; }

    public ObservableCollection<VisualMarkColorOptionViewModel> MarkColorOptions { get; }

    public ObservableCollection<ConvertOptionViewModel<PdfVisualMarkPlacement>> PlacementOptions { get; }

    public ObservableCollection<ConvertOptionViewModel<PdfVisualMarkPageSelectionMode>> PageSelectionOptions { get; }

    public ObservableCollection<ConvertOptionViewModel<PdfVisualMarkLayer>> LayerOptions { get; }

    public bool HasSourceFile => SourceFile is not null;

    /// <summary>
    /// True only for a file that passed validation. HasSourceFile is true for any stored file,
    /// valid or not.
    /// </summary>
    public bool IsInputReadyForNextStep => SourceFile?.IsValid == true;

    public bool HasSelectedImage => !string.IsNullOrWhiteSpace(ImagePath);

    /// <summary>
    /// These selection checks are null-safe. With nothing selected, IsTextMark and IsImageMark are
    /// both false, so neither text nor image is required by CanApply.
    /// </summary>
    public bool IsTextMark => SelectedMarkKindOption?.Value == PdfVisualMarkKind.Text;

    public bool IsImageMark => SelectedMarkKindOption?.Value == PdfVisualMarkKind.Image;

    public bool IsRangeSelection => SelectedPageSelectionOption?.Value == PdfVisualMarkPageSelectionMode.PageRange;

    public bool IsWatermark => SelectedOperationOption?.Value == PdfVisualMarkOperation.Watermark;

    public bool IsTilePlacement => SelectedPlacementOption?.Value == PdfVisualMarkPlacement.TilePage;

    public bool IsCustomPlacement => SelectedPlacementOption?.Value == PdfVisualMarkPlacement.Custom;

    public bool IsBehindLayer => SelectedLayerOption?.Value == PdfVisualMarkLayer.Behind;

    public string SourceDisplayName => SourceFile?.DisplayName ?? localizationService.GetString("SignWatermark.Input.EmptyTitle");

    /// <summary>
    /// Shows "-" when the page count is unknown. The size goes through FormatBytes, so 1536 bytes
    /// reads "1.5 KB".
    /// </summary>
    public string SourceDetailText =>
        SourceFile is null
            ? localizationService.GetString("SignWatermark.Input.EmptyDescription")
            : localizationService.Format(
                "SignWatermark.Input.Detail",
                SourceFile.PageCount?.ToString(CultureInfo.InvariantCulture) ?? "-",
                FormatBytes(SourceFile.FileSize));

    public string OperationDescription => SelectedOperationOption?.Description ?? string.Empty;

    public string OperationPlanTitle => localizationService.GetString("SignWatermark.Plan.Title");

    /// <summary>
    /// Any selection other than Watermark, including none, shows the visual signature plan.
    /// </summary>
    public string OperationPlanDescription =>
        SelectedOperationOption?.Value == PdfVisualMarkOperation.Watermark
            ? localizationService.GetString("SignWatermark.Plan.Watermark")
            : localizationService.GetString("SignWatermark.Plan.VisualSignature");

    public string MarkKindDescription => SelectedMarkKindOption?.Description ?? string.Empty;

    public string LayerDescription => SelectedLayerOption?.Description ?? string.Empty;

    public string MarkFlowTitle => localizationService.GetString("SignWatermark.Flow.Title");

    /// <summary>
    /// Each missing selection falls back to the localized "None". The layer label is lower-cased
    /// with the invariant culture, and the scope comes from GetPreviewScopeSummary.
    /// </summary>
    public string MarkFlowDetail => localizationService.Format(
        "SignWatermark.Flow.Detail",
        SelectedMarkKindOption?.Label ?? localizationService.GetString("Common.None"),
        SelectedPlacementOption?.Label ?? localizationService.GetString("Common.None"),
        GetPreviewScopeSummary(),
        SelectedLayerOption?.Label?.ToLowerInvariant() ?? localizationService.GetString("Common.None"));

    public string OpenPdfLabel => localizationService.GetString("SignWatermark.Action.OpenPdf");

    public string ClearSourceLabel => localizationService.GetString("Import.Action.RemovePdf");

    public string ChooseImageLabel => localizationService.GetString("SignWatermark.Action.ChooseImage");

    public string ClearImageLabel => localizationService.GetString("SignWatermark.Action.RemoveImage");

    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");

    public string ApplyLabel => localizationService.GetString("SignWatermark.Action.Apply");

    public string CancelLabel => localizationService.GetString("Common.Cancel");

    public string InputTitle => localizationService.GetString("SignWatermark.Input.Title");

    public string PreviewTitle => localizationService.GetString("SignWatermark.Preview.Title");

    public string PreviewHint => localizationService.GetString("SignWatermark.Preview.Hint");

    public string PreviewEmptyText => localizationService.GetString("SignWatermark.Preview.Empty");

    public string PreviewPlanTitle => localizationService.GetString("SignWatermark.PreviewStatus.Title");

    /// <summary>
    /// Built from the same arguments as MarkFlowDetail but with its own key. It is not tied to any
    /// attribute, so the change hooks raise it by hand.
    /// </summary>
    public string PreviewPlanSummary => localizationService.Format(
        "SignWatermark.PreviewStatus.Summary",
        SelectedMarkKindOption?.Label ?? localizationService.GetString("Common.None"),
        SelectedPlacementOption?.Label ?? localizationService.GetString("Common.None"),
        GetPreviewScopeSummary(),
        SelectedLayerOption?.Label?.ToLowerInvariant() ?? localizationService.GetString("Common.None"));

    public string PreviewPlanNote => localizationService.GetString("SignWatermark.PreviewStatus.Note");

    public string OptionsTitle => localizationService.GetString("SignWatermark.Options.Title");

    public string OptionsHint => localizationService.GetString("SignWatermark.Options.Hint");

    public string OperationLabel => localizationService.GetString("SignWatermark.Operation.Label");

    public string MarkKindLabel => localizationService.GetString("SignWatermark.Kind.Label");

    public string TextLabel => localizationService.GetString("SignWatermark.Text.Label");

    public string MarkColorLabel => localizationService.GetString("SignWatermark.Color.Label");

    public string ImageLabel => localizationService.GetString("SignWatermark.Image.Label");

    public string PlacementLabel => localizationService.GetString("SignWatermark.Placement.Label");

    /// <summary>
    /// Shows a whole number. Math.Round rounds halves to even, so 54.6 reads 55 and 54.5 reads 54.
    /// </summary>
    public string OpacityLabel => localizationService.Format("SignWatermark.Opacity.Label", Math.Round(OpacityPercent));

    public string ScaleLabel => localizationService.Format("SignWatermark.Scale.Label", Math.Round(ScalePercent));

    public string MakeTextSelectableLabel => localizationService.GetString("SignWatermark.TextSelectable.Label");

    public string MakeTextSelectableHint => localizationService.GetString("SignWatermark.TextSelectable.Hint");

    public string CustomPlacementHint => localizationService.GetString("SignWatermark.Placement.Custom.Hint");

    public string RotationLabel => localizationService.GetString("SignWatermark.Rotation.Label");

    public string TileSpacingLabel => localizationService.Format("SignWatermark.TileSpacing.Label", Math.Round(TileSpacingPercent));

    public string PageSelectionLabel => localizationService.GetString("SignWatermark.Pages.Label");

    public string PageRangeLabel => localizationService.GetString("Split.Range.Label");

    public string PageRangeHint => localizationService.GetString("SignWatermark.Pages.Range.Hint");

    public string LayerLabel => localizationService.GetString("SignWatermark.Layer.Label");

    public string AdvancedOptionsLabel => localizationService.GetString("SignWatermark.Advanced.Label");

    public string OutputTitle => localizationService.GetString("SignWatermark.Output.Title");

    public string OutputPlanDescription => localizationService.GetString("SignWatermark.Output.Description");

    public string OutputActionTitle => localizationService.GetString("SignWatermark.Output.ActionTitle");

    public string OutputActionNote => localizationService.GetString("SignWatermark.Output.ActionNote");

    public string OutputFolderLabel => localizationService.GetString("Merge.Output.Folder");

    public string OutputFileNameLabel => localizationService.GetString("Merge.Output.FileName");

    public string ProgressTitle => localizationService.GetString("SignWatermark.Progress.Title");

    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");

    public string SafetyTitle => localizationService.GetString("SmartRecipes.Safety.Title");

    public string SafetyNote => localizationService.GetString("SignWatermark.Safety.Note");

    public string SignatureWarning => localizationService.GetString("SignWatermark.Warning.DigitalSignature");

    public string SignatureWarningTitle => localizationService.GetString("SignWatermark.Warning.Title");

    public string SensitiveImageNote => localizationService.GetString("SignWatermark.Image.SensitiveNote");

    /// <summary>
    /// Re-reads the default mark text and refreshes the cached labels of every option. It then
    /// raises each computed text property, because none of them has a backing field that would
    /// notify on its own. Last, it rebuilds the validation message, which is itself localized text.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();

        var previousDefault = localizedDefaultMarkText;
        localizedDefaultMarkText = localizationService.GetString("SignWatermark.Text.Default");
        // Uses an ordinal comparison against the previous language's default. Text the user typed
        // survives a language switch, while empty or untouched text follows the new language.
        if (string.IsNullOrEmpty(MarkText) || string.Equals(MarkText, previousDefault, StringComparison.Ordinal))
        {
            // Going through the setter runs OnMarkTextChanged, which schedules a preview with the
            // new default text.
            MarkText = localizedDefaultMarkText;
        }

        // Each option caches its label and description, so every list must be refreshed before the
        // dependent properties are raised.
        foreach (var option in OperationOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in MarkKindOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in MarkColorOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in PlacementOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in PageSelectionOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in LayerOptions)
        {
            option.RefreshLocalization();
        }

        OnPropertyChanged(nameof(SourceDisplayName));
        OnPropertyChanged(nameof(SourceDetailText));
        OnPropertyChanged(nameof(OperationDescription));
        OnPropertyChanged(nameof(OperationPlanTitle));
        OnPropertyChanged(nameof(OperationPlanDescription));
        OnPropertyChanged(nameof(MarkKindDescription));
        OnPropertyChanged(nameof(MarkFlowTitle));
        OnPropertyChanged(nameof(MarkFlowDetail));
        OnPropertyChanged(nameof(LayerDescription));
        OnPropertyChanged(nameof(OpenPdfLabel));
        OnPropertyChanged(nameof(ClearSourceLabel));
        OnPropertyChanged(nameof(ChooseImageLabel));
        OnPropertyChanged(nameof(ClearImageLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(ApplyLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(InputTitle));
        OnPropertyChanged(nameof(PreviewTitle));
        OnPropertyChanged(nameof(PreviewHint));
        OnPropertyChanged(nameof(PreviewEmptyText));
        OnPropertyChanged(nameof(PreviewPlanTitle));
        OnPropertyChanged(nameof(PreviewPlanSummary));
        OnPropertyChanged(nameof(PreviewPlanNote));
        OnPropertyChanged(nameof(OptionsTitle));
        OnPropertyChanged(nameof(OptionsHint));
        OnPropertyChanged(nameof(OperationLabel));
        OnPropertyChanged(nameof(MarkKindLabel));
        OnPropertyChanged(nameof(TextLabel));
        OnPropertyChanged(nameof(MarkColorLabel));
        OnPropertyChanged(nameof(ImageLabel));
        OnPropertyChanged(nameof(PlacementLabel));
        OnPropertyChanged(nameof(OpacityLabel));
        OnPropertyChanged(nameof(ScaleLabel));
        OnPropertyChanged(nameof(MakeTextSelectableLabel));
        OnPropertyChanged(nameof(MakeTextSelectableHint));
        OnPropertyChanged(nameof(CustomPlacementHint));
        OnPropertyChanged(nameof(RotationLabel));
        OnPropertyChanged(nameof(TileSpacingLabel));
        OnPropertyChanged(nameof(PageSelectionLabel));
        OnPropertyChanged(nameof(PageRangeLabel));
        OnPropertyChanged(nameof(PageRangeHint));
        OnPropertyChanged(nameof(LayerLabel));
        OnPropertyChanged(nameof(AdvancedOptionsLabel));
        OnPropertyChanged(nameof(OutputTitle));
        OnPropertyChanged(nameof(OutputPlanDescription));
        OnPropertyChanged(nameof(OutputActionTitle));
        OnPropertyChanged(nameof(OutputActionNote));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(OutputFileNameLabel));
        OnPropertyChanged(nameof(ProgressTitle));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(SafetyTitle));
        OnPropertyChanged(nameof(SafetyNote));
        OnPropertyChanged(nameof(SignatureWarning));
        OnPropertyChanged(nameof(SignatureWarningTitle));
        OnPropertyChanged(nameof(SensitiveImageNote));
        // The validation message is localized text and must be rebuilt in the new language.
        RefreshValidationState();
    }

    /// <summary>
    /// Called with page coordinates from the preview. Each coordinate setter schedules a preview,
    /// and switching to Custom schedules one more. During a drag these collapse into a single
    /// pending frame; otherwise each new delayed refresh cancels the previous one.
    /// </summary>
    public void SetCustomPlacementFromPreview(double xPercent, double yPercent)
    {
        // Clamps to the page, so an x of 112 becomes 100 and a y of -4 becomes 0.
        CustomXPercent = Math.Clamp(xPercent, 0, 100);
        CustomYPercent = Math.Clamp(yPercent, 0, 100);
        var customPlacement = PlacementOptions.FirstOrDefault(option => option.Value == PdfVisualMarkPlacement.Custom);
        // The placement switch happens only when another option is selected, so the placement hook
        // and its preview scheduling are not run again on every drag step.
        if (customPlacement is not null && !ReferenceEquals(SelectedPlacementOption, customPlacement))
        {
            SelectedPlacementOption = customPlacement;
        }

        RefreshValidationState();
    }

    /// <summary>
    /// Stops both preview paths and raises the generation, so a standard render still in flight
    /// throws its result away. The pending frame is cleared, so the drag loop draws only changes
    /// made after the drag began.
    /// </summary>
    public void BeginPreviewInteraction(bool showPlacementFeedback = false)
    {
        var hadActiveRender = previewCancellation is not null;
        previewCancellation?.Cancel();
        previewInteractionCancellation?.Cancel();
        Interlocked.Increment(ref previewGeneration);
        // For example, a drag that starts 50 ms into a delayed refresh finds previewCancellation
        // set. The flag is then true, and EndPreviewInteraction redraws at full size even if the
        // drag changed nothing.
        previewInteractionRefreshPending = hadActiveRender;
        Interlocked.Exchange(ref previewInteractionFramePending, 0);
        IsPreviewInteractionActive = true;
        IsPreviewInteractionFeedbackVisible = showPlacementFeedback;
    }

    /// <summary>
    /// A second call without a new Begin returns at once. With a pending refresh, the feedback
    /// stays visible until the full-size render succeeds or fails.
    /// </summary>
    public void EndPreviewInteraction()
    {
        if (!IsPreviewInteractionActive)
        {
            return;
        }

        // This must be cleared before SchedulePreviewRefresh runs, otherwise the request would be
        // routed back to the drag loop.
        IsPreviewInteractionActive = false;
        previewInteractionCancellation?.Cancel();
        Interlocked.Exchange(ref previewInteractionFramePending, 0);
        var refreshPending = previewInteractionRefreshPending;
        previewInteractionRefreshPending = false;
        if (refreshPending)
        {
            SchedulePreviewRefresh(delay: false);
        }
        else
        {
            IsPreviewInteractionFeedbackVisible = false;
        }
    }

    /// <summary>
    /// Unlike EndPreviewInteraction, this discards the pending refresh and never redraws. The
    /// raised generation also drops any standard render in flight, so the last drawn frame stays on
    /// screen.
    /// </summary>
    public void CancelPreviewInteraction()
    {
        previewInteractionRefreshPending = false;
        previewInteractionCancellation?.Cancel();
        Interlocked.Exchange(ref previewInteractionFramePending, 0);
        IsPreviewInteractionActive = false;
        IsPreviewInteractionFeedbackVisible = false;
        previewCancellation?.Cancel();
        Interlocked.Increment(ref previewGeneration);
    }

    [RelayCommand]
    private async Task OpenPdfAsync()
    {
        // The picked paths go through the shared import, which uses only the first existing file.
        // An empty pick ends with the "no files found" status.
        var paths = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("SignWatermark.Dialog.OpenPdf.Title"),
            localizationService.GetString("Import.Dialog.PdfFilter")));

        await ImportPathsAsync(paths);
    }

    [RelayCommand]
    private async Task ChooseImageAsync()
    {
        var paths = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("SignWatermark.Dialog.ChooseImage.Title"),
            localizationService.GetString("SignWatermark.Dialog.ImageFilter")));

        // Only the first picked file is used, and a blank result leaves the current image in
        // place.
        var imagePath = paths.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return;
        }

        // Both the image setter and the kind setter schedule a delayed preview. The second cancels
        // the first, so only one render runs.
        ImagePath = imagePath;
        // First cannot fail here, because the constructor always adds an Image option.
        SelectedMarkKindOption = MarkKindOptions.First(option => option.Value == PdfVisualMarkKind.Image);
        SourceStatusText = localizationService.GetString("SignWatermark.Image.SelectedNoPersist");
        RefreshValidationState();
    }

    /// <summary>
    /// Calls Invalidate on the preview service before the path is cleared. The ImagePath setter
    /// schedules a delayed refresh, and the immediate refresh below cancels it. The kind stays
    /// Image with no path, so the preview falls back to the unmarked page.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearImage))]
    private void ClearImage()
    {
        visualMarkPreviewService.Invalidate();
        ImagePath = string.Empty;
        SourceStatusText = localizationService.GetString("SignWatermark.Status.Ready");
        RefreshValidationState();
        SchedulePreviewRefresh(delay: false);
    }

    [RelayCommand]
    private async Task ChooseOutputFolderAsync()
    {
        // The current folder is offered as the starting point when one is set. A cancelled or
        // blank pick leaves OutputFolder unchanged.
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(
            localizationService.GetString("SignWatermark.Output.FolderDialogTitle"),
            string.IsNullOrWhiteSpace(OutputFolder) ? null : OutputFolder));

        if (!string.IsNullOrWhiteSpace(folder))
        {
            OutputFolder = folder;
        }
    }

    /// <summary>
    /// Preview work is cancelled and the generation raised first, so that no late render repaints
    /// after the reset. The source, preview, progress and result are cleared, while the mark
    /// settings, output folder and output file name are kept.
    /// </summary>
    [RelayCommand]
    private void ResetWorkflow()
    {
        previewCancellation?.Cancel();
        previewInteractionCancellation?.Cancel();
        Interlocked.Increment(ref previewGeneration);
        visualMarkPreviewService.Invalidate();
        previewInteractionRefreshPending = false;
        Interlocked.Exchange(ref previewInteractionFramePending, 0);
        IsPreviewInteractionActive = false;
        IsPreviewInteractionFeedbackVisible = false;
        SourceFile = null;
        PreviewImage = null;
        HasSignatureRisk = false;
        ProgressValue = 0;
        SourceStatusText = localizationService.GetString("SignWatermark.Status.SelectPdf");
        StatusText = localizationService.GetString("SignWatermark.Status.Ready");
        ResultSummary = localizationService.GetString("SignWatermark.Result.Empty");
        ClearWorkflowResultPresentation();
        RefreshValidationState();
    }

    [RelayCommand(CanExecute = nameof(CanClearSource))]
    private void ClearSource()
    {
        // The same as ResetWorkflow, but guarded by CanClearSource, so it is unavailable while an
        // apply runs.
        ResetWorkflow();
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // The overwrite confirmation comes before anything is queued, so declining leaves no queue
        // entry behind. If planning the path fails, the guard receives an empty list.
        var replacementDecision = await new OutputReplacementGuard(
                localizationService,
                dialogService,
                settingsService)
            .ConfirmIfNeededAsync(GetRequestedOutputPaths());
        if (!replacementDecision.ShouldContinue)
        {
            StatusText = localizationService.GetString("Convert.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        var queueItem = batchQueueService.Enqueue(
            localizationService.GetString("SignWatermark.Queue.Title"),
            OutputFolder,
            1);
        batchQueueService.Start(queueItem.Id);

        // The queue callback reads the field when it is called. A cancel from the queue after the
        // run, when the field is null again, does nothing.
        applyCancellation = new CancellationTokenSource();
        batchQueueService.RegisterCancellation(queueItem.Id, () => applyCancellation?.Cancel());
        IsRunning = true;
        ProgressValue = 0;
        ResultSummary = localizationService.GetString("SignWatermark.Result.Empty");
        ClearWorkflowResultPresentation();
        StatusText = localizationService.GetString("Convert.Status.Validating");

        // Every progress report goes through the gate. Stop is called before ApplyResult writes
        // the final values, and again in finally for runs that end with an exception.
        var progressGate = new OperationProgressGate();
        var progress = new Progress<ProgressInfo>(info =>
        {
            progressGate.Apply(() =>
            {
                // Keeps the bar from moving back. A report of 40 followed by one of 35 still shows
                // 40.
                ProgressValue = Math.Max(ProgressValue, info.PercentComplete);
                var currentStatus = StatusText;
                // A report without a message keeps the previous status text but still passes
                // progress to the queue.
                if (!string.IsNullOrWhiteSpace(info.Message))
                {
                    currentStatus = localizationService.Format("SignWatermark.Status.CurrentPage", info.Message);
                    StatusText = currentStatus;
                }

                batchQueueService.ReportProgress(queueItem.Id, ProgressValue, currentStatus, info.IsIndeterminate);
            });
        });

        try
        {
            // The request carries the collision behaviour chosen in the replacement guard, not the
            // AutoRename default.
            var result = await visualMarkService.ApplyAsync(
                CreateRequest(replacementDecision.CollisionBehavior),
                progress,
                applyCancellation.Token);

            progressGate.Stop();
            ApplyResult(result, queueItem.Id);
        }
        finally
        {
            // There is no catch, so an exception from the service still leaves the page idle. The
            // flag is reset, the token disposed and the commands re-queried before the exception
            // leaves the command.
            progressGate.Stop();
            IsRunning = false;
            applyCancellation?.Dispose();
            applyCancellation = null;
            RefreshValidationState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelApply))]
    private void CancelApply()
    {
        // Only signals the token. How and when the run stops is decided by the service.
        applyCancellation?.Cancel();
    }

    /// <summary>
    /// Drop, share and test imports all use the same path as the open dialog.
    /// </summary>
    public Task ImportDroppedPathsAsync(IEnumerable<string> paths)
    {
        return ImportPathsAsync(paths);
    }

    public Task ImportSharedPathsAsync(IEnumerable<string> paths)
    {
        return ImportPathsAsync(paths);
    }

    public Task ImportPathsForTestingAsync(IEnumerable<string> paths)
    {
        return ImportPathsAsync(paths);
    }

    /// <summary>
    /// Takes the first existing file and ignores the rest, then asks about a duplicate against the
    /// current source. It validates the file and stores the result. A valid file gets an output
    /// setup and a preview, while an invalid one clears all preview state.
    /// </summary>
    private async Task ImportPathsAsync(IEnumerable<string> paths)
    {
        // For example, ["", "missing.pdf", "a.pdf", "b.pdf"] gives "a.pdf" when only a.pdf and
        // b.pdf exist.
        var path = paths.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate));
        if (string.IsNullOrWhiteSpace(path))
        {
            SourceStatusText = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        var duplicateDecision = await new DuplicateImportGuard(
                localizationService,
                dialogService,
                settingsService)
            .ConfirmIfNeededAsync(
                [path],
                SourceFile is null ? [] : [SourceFile.Path]);
        if (!duplicateDecision.ShouldContinue)
        {
            SourceStatusText = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        SourceStatusText = localizationService.GetString("Convert.Status.Validating");
        // Validation uses no token, so it cannot be cancelled from this page.
        var item = await validationService.ValidateAsync(path, CancellationToken.None);
        SourceFile = item;
        // The message key comes from the validation result, so it is shown for valid and invalid
        // files alike.
        SourceStatusText = localizationService.GetString(item.ValidationMessageKey);
        ResultSummary = localizationService.GetString("SignWatermark.Result.Empty");
        ProgressValue = 0;

        if (item.IsValid)
        {
            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                OutputFolder = DefaultOutputFolderResolver.ResolveForImport(settingsService, item.Path);
            }

            // Replaces only an empty name or the one generated before. A name the user typed is
            // kept.
            UpdateGeneratedOutputFileName(forceIfGenerated: true);
            // Awaited before the preview is loaded, so the signature warning can appear before the
            // first render finishes.
            HasSignatureRisk = await PdfSignatureHintDetector.HasLikelyDigitalSignatureAsync(item.Path);
            await LoadPreviewAsync(item.Path);
        }
        else
        {
            // Cancelling both preview paths and raising the generation keeps a render still in
            // flight from painting over the cleared preview.
            previewCancellation?.Cancel();
            previewInteractionCancellation?.Cancel();
            Interlocked.Increment(ref previewGeneration);
            visualMarkPreviewService.Invalidate();
            HasSignatureRisk = false;
            PreviewImage = null;
            PreviewPixelWidth = 612;
            PreviewPixelHeight = 792;
        }

        RefreshValidationState();
    }

    /// <summary>
    /// Unlike SchedulePreviewRefresh, this is awaited and has no delay. It also stops the drag
    /// loop, calls Invalidate on the preview service, and ignores whether a drag is active.
    /// </summary>
    private async Task LoadPreviewAsync(string pdfPath)
    {
        previewCancellation?.Cancel();
        previewInteractionCancellation?.Cancel();
        visualMarkPreviewService.Invalidate();
        var currentCancellation = new CancellationTokenSource();
        previewCancellation = currentCancellation;
        var generation = Interlocked.Increment(ref previewGeneration);
        StatusText = localizationService.GetString("SignWatermark.Preview.Loading");
        await RenderCurrentPreviewAsync(pdfPath, generation, currentCancellation, delay: false);
    }

    /// <summary>
    /// Without a valid source this does nothing. During a drag it only marks the change and makes
    /// sure the drag loop is running. Otherwise it replaces the standard render's token and
    /// generation, then starts the render without awaiting it.
    /// </summary>
    private void SchedulePreviewRefresh(bool delay = true)
    {
        var pdfPath = SourceFile?.IsValid == true ? SourceFile.Path : null;
        if (string.IsNullOrWhiteSpace(pdfPath))
        {
            return;
        }

        if (IsPreviewInteractionActive)
        {
            // Marks the change so that EndPreviewInteraction redraws at full size once the drag is
            // over.
            previewInteractionRefreshPending = true;
            Interlocked.Exchange(ref previewInteractionFramePending, 1);
            StartInteractivePreviewRenderLoop(pdfPath);
            return;
        }

        previewCancellation?.Cancel();
        var currentCancellation = new CancellationTokenSource();
        previewCancellation = currentCancellation;
        var generation = Interlocked.Increment(ref previewGeneration);
        // The task is discarded because RenderCurrentPreviewAsync catches every exception itself.
        _ = RenderCurrentPreviewAsync(pdfPath, generation, currentCancellation, delay);
    }

    /// <summary>
    /// Waits the delay if asked, picks the page, and renders either the marked page or the plain
    /// source page. The image, size and status are written only if the generation and the token are
    /// both still current. Each token is disposed by the render that created it.
    /// </summary>
    private async Task RenderCurrentPreviewAsync(
        string pdfPath,
        long generation,
        CancellationTokenSource currentCancellation,
        bool delay)
    {
        try
        {
            if (delay)
            {
                await Task.Delay(PreviewRefreshDelay, currentCancellation.Token);
            }

            var pageIndex = ResolvePreviewPageIndex();
            // The preview request always uses AutoRename, whatever behaviour a later apply
            // confirms.
            var request = CreateRequest(OutputCollisionBehavior.AutoRename);
            // Settings that cannot be drawn, such as an opacity of 0 or a missing image, still
            // produce a preview of the unmarked page instead of an error.
            var useMarkedPreview = CanRenderMarkedPreview(request);
            var preview = useMarkedPreview
                ? await visualMarkPreviewService.RenderMarkedPageAsync(
                    request,
                    pageIndex,
                    VisualMarkPreviewRenderSize,
                    currentCancellation.Token)
                : await visualMarkPreviewService.RenderSourcePageAsync(
                    pdfPath,
                    pageIndex,
                    VisualMarkPreviewRenderSize,
                    currentCancellation.Token);

            // Both checks are needed. A new token means a newer render was scheduled, but
            // BeginPreviewInteraction, CancelPreviewInteraction, a reset and an invalid import
            // only raise the generation. For example, a render captured generation 7, then a drag
            // began and raised it to 8, so that render's result is dropped.
            if (generation != Volatile.Read(ref previewGeneration) ||
                !ReferenceEquals(previewCancellation, currentCancellation))
            {
                return;
            }

            PreviewImage = CreateBitmapImage(preview.ImageBytes);
            // Math.Max keeps both sizes positive even if the service reports 0.
            PreviewPixelWidth = Math.Max(1, preview.PixelWidth);
            PreviewPixelHeight = Math.Max(1, preview.PixelHeight);
            IsPreviewInteractionFeedbackVisible = false;
            StatusText = localizationService.GetString("SignWatermark.Preview.Ready");
        }
        catch (OperationCanceledException)
        {
            // A newer preview request already owns the visible preview state.
        }
        catch
        {
            // A failure is reported only by the render that is still current, so a stale failure
            // cannot overwrite a newer status.
            if (generation == Volatile.Read(ref previewGeneration) &&
                ReferenceEquals(previewCancellation, currentCancellation))
            {
                // The last good image stays in place after a failed refresh. The default size is
                // restored only when there is no image at all.
                if (PreviewImage is null)
                {
                    PreviewPixelWidth = 612;
                    PreviewPixelHeight = 792;
                }

                IsPreviewInteractionFeedbackVisible = false;
                StatusText = localizationService.GetString("SignWatermark.Preview.Failed");
            }
        }
        finally
        {
            // A newer render may already own the field. Clearing it only as the owner keeps
            // BeginPreviewInteraction from seeing an empty field while another render is in
            // flight.
            if (ReferenceEquals(previewCancellation, currentCancellation))
            {
                previewCancellation = null;
            }

            currentCancellation.Dispose();
        }
    }

    private void StartInteractivePreviewRenderLoop(string sourcePath)
    {
        // Only the caller that moves the flag from 0 to 1 starts a loop. The others return and
        // rely on the running loop to pick up the frame flag.
        if (Interlocked.CompareExchange(ref previewInteractionRenderLoopActive, 1, 0) != 0)
        {
            return;
        }

        var currentCancellation = new CancellationTokenSource();
        previewInteractionCancellation?.Cancel();
        previewInteractionCancellation = currentCancellation;
        _ = RenderInteractivePreviewLoopAsync(sourcePath, currentCancellation);
    }

    /// <summary>
    /// Each pass clears the frame flag and draws one low-resolution frame. Changes made while a
    /// frame renders set the flag again and lead to exactly one more pass, so at most one render is
    /// in flight and the latest settings are drawn. The loop ends when the drag ends, its token is
    /// cancelled, or no frame is pending.
    /// </summary>
    private async Task RenderInteractivePreviewLoopAsync(
        string sourcePath,
        CancellationTokenSource currentCancellation)
    {
        try
        {
            while (IsPreviewInteractionActive &&
                   !currentCancellation.IsCancellationRequested &&
                   Interlocked.Exchange(ref previewInteractionFramePending, 0) != 0)
            {
                var pageIndex = ResolvePreviewPageIndex();
                var request = CreateRequest(OutputCollisionBehavior.AutoRename);
                var useMarkedPreview = CanRenderMarkedPreview(request);
                var preview = useMarkedPreview
                    ? await visualMarkPreviewService.RenderMarkedPageAsync(
                        request,
                        pageIndex,
                        InteractiveVisualMarkPreviewRenderSize,
                        currentCancellation.Token)
                    : await visualMarkPreviewService.RenderSourcePageAsync(
                        sourcePath,
                        pageIndex,
                        InteractiveVisualMarkPreviewRenderSize,
                        currentCancellation.Token);

                // Rechecked after the await, because the drag may have ended or a newer loop may
                // have taken over while the frame was rendering.
                if (!IsPreviewInteractionActive ||
                    currentCancellation.IsCancellationRequested ||
                    !ReferenceEquals(previewInteractionCancellation, currentCancellation))
                {
                    return;
                }

                // Only the image changes. The pixel size and status still describe the last
                // full-size render.
                PreviewImage = CreateBitmapImage(preview.ImageBytes);
            }
        }
        catch (OperationCanceledException)
        {
            // Dragging already has a newer request path; the fast stream is best-effort only.
        }
        catch
        {
            // Final release redraws through the standard render queue and reports errors there.
        }
        finally
        {
            // Releases the token field and the loop flag. Then it restarts when a frame was
            // flagged after the last pass checked: SchedulePreviewRefresh saw the flag still at 1
            // and returned, so without this that change would not be drawn until the drag ends.
            if (ReferenceEquals(previewInteractionCancellation, currentCancellation))
            {
                previewInteractionCancellation = null;
            }

            currentCancellation.Dispose();
            Interlocked.Exchange(ref previewInteractionRenderLoopActive, 0);

            if (IsPreviewInteractionActive && Volatile.Read(ref previewInteractionFramePending) != 0)
            {
                StartInteractivePreviewRenderLoop(sourcePath);
            }
        }
    }

    /// <summary>
    /// Returns a zero-based page index. It is 0 unless page range mode is selected, the page count
    /// is known and the range parses, in which case it is the range's first listed page minus one.
    /// A range whose first page is 3 gives index 2.
    /// </summary>
    private int ResolvePreviewPageIndex()
    {
        var pageCount = SourceFile?.PageCount ?? 0;
        if (pageCount <= 0 || SelectedPageSelectionOption?.Value != PdfVisualMarkPageSelectionMode.PageRange)
        {
            return 0;
        }

        var range = PageRangeSpec.Parse(PageRangeText, pageCount);
        if (!range.IsSuccess || range.Spec is null)
        {
            return 0;
        }

        return Math.Max(0, range.Spec.GetPageNumbers(pageCount).First() - 1);
    }

    /// <summary>
    /// Decides whether the preview can draw the mark or must show the plain page. It uses the same
    /// numeric limits as CanApply but needs no output folder or name, and it requires a known page
    /// count for a range. Text needs non-blank content, an image must exist on disk, and any other
    /// kind is rejected.
    /// </summary>
    private bool CanRenderMarkedPreview(PdfVisualMarkRequest request)
    {
        // These checks run on the rounded request values. An opacity of 100.4 fails CanApply but
        // rounds to 100 here, so the preview still shows the mark.
        if (request.OpacityPercent is < 1 or > 100 ||
            request.ScalePercent is < 10 or > 400 ||
            request.TileSpacingPercent is < 60 or > 220)
        {
            return false;
        }

        if (request.PageSelectionMode == PdfVisualMarkPageSelectionMode.PageRange)
        {
            var pageCount = SourceFile?.PageCount ?? 0;
            if (pageCount <= 0 || !PageRangeSpec.Parse(request.PageRangeText, pageCount).IsSuccess)
            {
                return false;
            }
        }

        return request.MarkKind switch
        {
            PdfVisualMarkKind.Text => !string.IsNullOrWhiteSpace(request.Text),
            PdfVisualMarkKind.Image => !string.IsNullOrWhiteSpace(request.ImagePath) && File.Exists(request.ImagePath),
            _ => false
        };
    }

    /// <summary>
    /// Takes a snapshot of the current settings. Missing selections fall back to the constructor
    /// defaults, coordinates are clamped to 0–100, and numbers are rounded to whole values. Tile
    /// spacing is clamped before it is rounded, so 250 becomes 220 and 59.6 becomes 60. Rotation is
    /// only rounded.
    /// </summary>
    private PdfVisualMarkRequest CreateRequest(
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename)
    {
        return new PdfVisualMarkRequest(
            SourceFile?.Path ?? string.Empty,
            SelectedOperationOption?.Value ?? PdfVisualMarkOperation.VisualSignature,
            SelectedMarkKindOption?.Value ?? PdfVisualMarkKind.Text,
            MarkText,
            ImagePath,
            SelectedPlacementOption?.Value ?? PdfVisualMarkPlacement.BottomRight,
            Math.Clamp(CustomXPercent, 0, 100),
            Math.Clamp(CustomYPercent, 0, 100),
            (int)Math.Round(OpacityPercent),
            (int)Math.Round(ScalePercent),
            (int)Math.Round(RotationDegrees),
            SelectedPageSelectionOption?.Value ?? PdfVisualMarkPageSelectionMode.AllPages,
            PageRangeText,
            SelectedLayerOption?.Value ?? PdfVisualMarkLayer.InFront,
            OutputFolder,
            OutputFileName,
            MakeTextSelectable,
            (int)Math.Round(Math.Clamp(TileSpacingPercent, 60, 220)),
            SelectedMarkColorOption?.Hex ?? "#13598F",
            collisionBehavior);
    }

    /// <summary>
    /// Plans the output path as if replacement had been confirmed, so the guard is asked about the
    /// path the output would actually take. File system and argument errors give an empty list,
    /// which leaves the guard nothing to confirm. Other exceptions are not caught.
    /// </summary>
    private IReadOnlyList<string> GetRequestedOutputPaths()
    {
        if (SourceFile is null)
        {
            return [];
        }

        try
        {
            var plan = new OutputPlanningService().CreatePlan(
                OutputFolder,
                OutputFileName,
                [SourceFile.Path],
                OutputCollisionBehavior.ReplaceExistingConfirmed);
            return [plan.FinalPath];
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return [];
        }
    }

    public PdfVisualMarkRequest CreateRequestForTesting()
    {
        return CreateRequest();
    }

    /// <summary>
    /// Turns the result status into status text, a summary, the workflow panel and the matching
    /// queue call. Success sets progress to 100 and shows a warning state when the output probably
    /// carries a digital signature. A validation failure uses the result's message key, falling
    /// back to a generic one. Any other status gets the generic failure. Every outcome offers Apply
    /// as retry and Reset as the dashboard action.
    /// </summary>
    private void ApplyResult(PdfVisualMarkResult result, Guid queueItemId)
    {
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                ProgressValue = 100;
                StatusText = localizationService.GetString("Convert.Status.Completed");
                ResultSummary = localizationService.Format(
                    result.HasLikelyDigitalSignature
                        ? "SignWatermark.Result.SuccessWithSignatureWarning"
                        : "SignWatermark.Result.Success",
                    result.OutputPath ?? string.Empty,
                    result.MarkedPageCount,
                    result.TotalPages,
                    FormatBytes(result.OriginalSize),
                    FormatBytes(result.OutputSize),
                    result.Elapsed.TotalSeconds);
                ShowWorkflowResult(
                    result.HasLikelyDigitalSignature ? WorkflowPresentationState.Warning : WorkflowPresentationState.Success,
                    ResultSummary,
                    outputPaths: result.OutputPath is null ? [] : [result.OutputPath],
                    sizeSummary: FormatBytes(result.OriginalSize) + " → " + FormatBytes(result.OutputSize),
                    primaryCommand: ApplyCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Complete(
                    queueItemId,
                    ResultSummary,
                    result.OutputPath is null ? [] : [result.OutputPath]);
                break;
            case OperationResultStatus.UserCancelled:
                StatusText = localizationService.GetString("Convert.Status.Cancelled");
                ResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(
                    WorkflowPresentationState.Cancelled,
                    ResultSummary,
                    primaryCommand: ApplyCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Cancel(queueItemId);
                break;
            case OperationResultStatus.ValidationFailure:
                StatusText = localizationService.GetString("Convert.Status.Failed");
                ResultSummary = localizationService.GetString(
                    result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(
                    WorkflowPresentationState.Error,
                    ResultSummary,
                    primaryCommand: ApplyCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
            default:
                StatusText = localizationService.GetString("Convert.Status.Failed");
                ResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(
                    WorkflowPresentationState.Error,
                    ResultSummary,
                    primaryCommand: ApplyCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
        }
    }

    /// <summary>
    /// Checks that nothing is running, the source is valid, and an output folder and name are set.
    /// The mark kind must have its text or an existing image, the numbers must be in range, and in
    /// range mode the range must parse.
    /// </summary>
    private bool CanApply()
    {
        if (IsRunning || SourceFile?.IsValid != true)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(OutputFolder) || string.IsNullOrWhiteSpace(OutputFileName))
        {
            return false;
        }

        if (IsTextMark && string.IsNullOrWhiteSpace(MarkText))
        {
            return false;
        }

        // File.Exists returns false for a blank path, so a missing image and an unchosen one both
        // block Apply.
        if (IsImageMark && !File.Exists(ImagePath))
        {
            return false;
        }

        // The raw doubles are checked, so an opacity of 0.6 fails here even though the request
        // would round it to 1.
        if (OpacityPercent is < 1 or > 100 ||
            ScalePercent is < 10 or > 400 ||
            TileSpacingPercent is < 60 or > 220)
        {
            return false;
        }

        return SelectedPageSelectionOption?.Value != PdfVisualMarkPageSelectionMode.PageRange ||
            PageRangeSpec.Parse(PageRangeText, SourceFile.PageCount).IsSuccess;
    }

    private bool CanCancelApply() => IsRunning;

    private bool CanClearSource() => HasSourceFile && !IsRunning;

    private bool CanClearImage() => HasSelectedImage && !IsRunning;

    /// <summary>
    /// Rebuilds the message and re-queries all four commands. The command attributes react only to
    /// their own properties, while these checks also read the file system and the page count.
    /// </summary>
    private void RefreshValidationState()
    {
        ValidationMessage = CreateValidationMessage();
        OnPropertyChanged(nameof(IsInputReadyForNextStep));
        ApplyCommand.NotifyCanExecuteChanged();
        CancelApplyCommand.NotifyCanExecuteChanged();
        ClearSourceCommand.NotifyCanExecuteChanged();
        ClearImageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns the first that fails. The order is source,
    /// validity, text, image, opacity, scale, range, folder and name; when all pass, the Ready
    /// message is returned.
    /// </summary>
    private string CreateValidationMessage()
    {
        if (SourceFile is null)
        {
            return localizationService.GetString("SignWatermark.Validation.SelectPdf");
        }

        if (!SourceFile.IsValid)
        {
            return localizationService.GetString(SourceFile.ValidationMessageKey);
        }

        if (IsTextMark && string.IsNullOrWhiteSpace(MarkText))
        {
            return localizationService.GetString("SignWatermark.Validation.TextRequired");
        }

        if (IsImageMark)
        {
            if (string.IsNullOrWhiteSpace(ImagePath))
            {
                return localizationService.GetString("SignWatermark.Validation.ImageRequired");
            }

            if (!File.Exists(ImagePath))
            {
                return localizationService.GetString("SignWatermark.Validation.ImageMissing");
            }
        }

        if (OpacityPercent is < 1 or > 100)
        {
            return localizationService.GetString("SignWatermark.Validation.OpacityRange");
        }

        if (ScalePercent is < 10 or > 400)
        {
            return localizationService.GetString("SignWatermark.Validation.ScaleRange");
        }

        if (SelectedPageSelectionOption?.Value == PdfVisualMarkPageSelectionMode.PageRange)
        {
            var range = PageRangeSpec.Parse(PageRangeText, SourceFile.PageCount);
            if (!range.IsSuccess)
            {
                // Uses the parser's own message key when it gives one, and otherwise a generic
                // invalid-range message.
                return localizationService.GetString(range.ValidationMessageKey ?? "Validation.PageRange.Invalid");
            }
        }

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            return localizationService.GetString("Validation.ChooseOutputFolder");
        }

        if (string.IsNullOrWhiteSpace(OutputFileName))
        {
            return localizationService.GetString("SignWatermark.Validation.OutputFileNameRequired");
        }

        return localizationService.GetString("SignWatermark.Validation.Ready");
    }

    /// <summary>
    /// Overwrites only an empty name or the last generated one. Without forceIfGenerated, any
    /// non-blank name is kept. For example, "report.pdf" with Watermark and no settings gives
    /// "report - watermarked.pdf". Switching to visual signature then gives "report -
    /// visual-signed.pdf", but only while the name is still untouched.
    /// </summary>
    private void UpdateGeneratedOutputFileName(bool forceIfGenerated)
    {
        if (SourceFile is null)
        {
            return;
        }

        if (!forceIfGenerated && !string.IsNullOrWhiteSpace(OutputFileName))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(OutputFileName) &&
            !OutputFileName.Equals(generatedOutputFileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var baseName = Path.GetFileNameWithoutExtension(SourceFile.Path);
        var suffix = SelectedOperationOption?.Value == PdfVisualMarkOperation.Watermark
            ? "watermarked"
            : "visual-signed";
        // Without settings the name is the base name plus ".pdf". With settings, the naming
        // pattern formats the base name together with the current local time.
        generatedOutputFileName = settingsService is null
            ? $"{baseName} - {suffix}.pdf"
            : SettingsOutputNameFormatter.FormatPdfName(settingsService.Current.DefaultOutputNamingPattern, baseName + " - " + suffix, DateTimeOffset.Now);
        OutputFileName = generatedOutputFileName;
    }

    /// <summary>
    /// OnLoad decodes the whole stream during EndInit, so the stream can be disposed when the
    /// method returns. Freezing makes the bitmap read-only and usable from other threads.
    /// </summary>
    private static BitmapImage CreateBitmapImage(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches GB, and shows up to two decimals
    /// in the current culture. For example, 1536 gives "1.5 KB", 5368709120 gives "5 GB", and 2 TiB
    /// stays in GB as "2048 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double value = bytes / 1024d;
        string[] units = ["KB", "MB", "GB"];
        var unit = 0;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }

        return $"{value:0.##} {units[unit]}";
    }

    private string GetPreviewScopeSummary()
    {
        if (SelectedPageSelectionOption?.Value == PdfVisualMarkPageSelectionMode.PageRange)
        {
            // Shows the typed range trimmed, even if it does not parse, or "?" when it is blank.
            var range = string.IsNullOrWhiteSpace(PageRangeText) ? "?" : PageRangeText.Trim();
            return localizationService.Format("SignWatermark.PreviewStatus.ScopeRange", range);
        }

        return localizationService.GetString("SignWatermark.PreviewStatus.ScopeAll");
    }

    /// <summary>
    /// Swaps the default rotation only when the current value is within 0.1 of the other
    /// operation's default. Watermark at 0 becomes -35, and visual signature at -35 becomes 0,
    /// while a user value such as 10 is kept. The rotation setter schedules its own preview, which
    /// the final call cancels.
    /// </summary>
    partial void OnSelectedOperationOptionChanged(ConvertOptionViewModel<PdfVisualMarkOperation> value)
    {
        if (value?.Value == PdfVisualMarkOperation.Watermark && Math.Abs(RotationDegrees) < 0.1)
        {
            RotationDegrees = -35;
        }
        else if (value?.Value == PdfVisualMarkOperation.VisualSignature && Math.Abs(RotationDegrees + 35) < 0.1)
        {
            RotationDegrees = 0;
        }

        // Regenerates the output name so that its suffix follows the operation, unless the user
        // typed a name.
        UpdateGeneratedOutputFileName(forceIfGenerated: true);
        OnPropertyChanged(nameof(OperationDescription));
        OnPropertyChanged(nameof(OperationPlanDescription));
        OnPropertyChanged(nameof(IsWatermark));
        OnPropertyChanged(nameof(PreviewPlanSummary));
        OnPropertyChanged(nameof(MarkFlowDetail));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// The selection hooks raise the computed texts that no attribute covers, re-validate, and
    /// schedule a delayed preview.
    /// </summary>
    partial void OnSelectedMarkKindOptionChanged(ConvertOptionViewModel<PdfVisualMarkKind> value)
    {
        OnPropertyChanged(nameof(IsTextMark));
        OnPropertyChanged(nameof(IsImageMark));
        OnPropertyChanged(nameof(MarkKindDescription));
        OnPropertyChanged(nameof(PreviewPlanSummary));
        OnPropertyChanged(nameof(MarkFlowDetail));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    partial void OnSelectedPlacementOptionChanged(ConvertOptionViewModel<PdfVisualMarkPlacement> value)
    {
        OnPropertyChanged(nameof(IsTilePlacement));
        OnPropertyChanged(nameof(IsCustomPlacement));
        OnPropertyChanged(nameof(PreviewPlanSummary));
        OnPropertyChanged(nameof(MarkFlowDetail));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    partial void OnSelectedPageSelectionOptionChanged(ConvertOptionViewModel<PdfVisualMarkPageSelectionMode> value)
    {
        OnPropertyChanged(nameof(IsRangeSelection));
        OnPropertyChanged(nameof(PreviewPlanSummary));
        OnPropertyChanged(nameof(MarkFlowDetail));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    partial void OnSelectedLayerOptionChanged(ConvertOptionViewModel<PdfVisualMarkLayer> value)
    {
        OnPropertyChanged(nameof(IsBehindLayer));
        OnPropertyChanged(nameof(LayerDescription));
        OnPropertyChanged(nameof(PreviewPlanSummary));
        OnPropertyChanged(nameof(MarkFlowDetail));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// Only the preview needs updating here. ApplyCommand is re-queried through the property's
    /// attribute.
    /// </summary>
    partial void OnMarkTextChanged(string value)
    {
        SchedulePreviewRefresh();
    }

    partial void OnSelectedMarkColorOptionChanged(VisualMarkColorOptionViewModel value)
    {
        SchedulePreviewRefresh();
    }

    partial void OnImagePathChanged(string value)
    {
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// The slider hooks refresh their rounded label and the validation state, then schedule a
    /// delayed preview.
    /// </summary>
    partial void OnOpacityPercentChanged(double value)
    {
        OnPropertyChanged(nameof(OpacityLabel));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    partial void OnScalePercentChanged(double value)
    {
        OnPropertyChanged(nameof(ScaleLabel));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    partial void OnRotationDegreesChanged(double value)
    {
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    partial void OnTileSpacingPercentChanged(double value)
    {
        OnPropertyChanged(nameof(TileSpacingLabel));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    partial void OnMakeTextSelectableChanged(bool value)
    {
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// Only the preview is scheduled. SetCustomPlacementFromPreview refreshes validation itself
    /// after setting both coordinates.
    /// </summary>
    partial void OnCustomXPercentChanged(double value)
    {
        SchedulePreviewRefresh();
    }

    partial void OnCustomYPercentChanged(double value)
    {
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// The range changes the scope texts, the validation result and the page that the preview
    /// shows.
    /// </summary>
    partial void OnPageRangeTextChanged(string value)
    {
        OnPropertyChanged(nameof(PreviewPlanSummary));
        OnPropertyChanged(nameof(MarkFlowDetail));
        RefreshValidationState();
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// The output settings do not affect rendering, so only the validation state is refreshed.
    /// </summary>
    partial void OnOutputFolderChanged(string value)
    {
        RefreshValidationState();
    }

    partial void OnOutputFileNameChanged(string value)
    {
        RefreshValidationState();
    }
}
