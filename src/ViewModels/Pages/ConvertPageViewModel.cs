/*
 * Drives a two-tab conversion page. Tab 0 gathers an ordered list of image files and turns the
 * valid ones into one PDF; tab 1 opens a single PDF and writes selected pages as PNG or JPG files.
 * Paths arrive from dialogs, drops or shared input and are filtered and validated, and every edit
 * calls a refresh method that recomputes the validation text, next-step hints and command
 * availability. A conversion builds a request, asks guards to confirm outputs, registers a queue
 * item, runs the service with progress and cancellation, then maps the result onto status, result
 * panel and queue.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;
using BraroFen.ViewModels;

namespace BraroFen.ViewModels.Pages;

public sealed partial class ConvertPageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    /// <summary>
    /// Extensions accepted by ImportImagePathsAsync, compared case-insensitively so "PHOTO.JPG"
    /// matches ".jpg"; Path.GetExtension returns the dot-prefixed form stored here. Files with any
    /// other extension are counted as rejected and never reach the import service.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".bmp",
        ".tif",
        ".tiff",
        ".webp"
    };

    /// <summary>
    /// Only localizationService must be supplied; the constructor substitutes a default
    /// implementation for each service below that is passed as null, so all of these are non-null
    /// after construction except settingsService.
    /// </summary>
    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly IImageImportService imageImportService;
    private readonly IPdfFileValidationService pdfValidationService;
    private readonly IPdfConvertService convertService;
    private readonly IBatchQueueService batchQueueService;
    /// <summary>
    /// Stays null when no settings service is given; every direct use is guarded, and the null is
    /// otherwise passed on to the resolver and guard helpers.
    /// </summary>
    private readonly ISettingsService? settingsService;
    /// <summary>
    /// One token source per workflow, created just before the service call and disposed and set to
    /// null in that call's finally block. The cancel commands and the queue's registered callback
    /// read the field with a null-conditional call, so a cancel arriving after the job ended does
    /// nothing.
    /// </summary>
    private CancellationTokenSource? imagesToPdfCancellation;
    private CancellationTokenSource? pdfToImagesCancellation;
    /// <summary>
    /// Localization key of the last failed PDF open. CreatePdfValidationMessage shows it whenever
    /// no source is loaded, so the refresh after a failed open keeps the failure reason instead of
    /// the no-source text; opening or clearing a source resets it.
    /// </summary>
    private string? pdfSourceFailureMessageKey;
    /// <summary>
    /// Tab index captured when a conversion starts and cleared when it ends; while set and editing
    /// is disabled, OnSelectedConvertTabIndexChanged writes it back over any other selection.
    /// </summary>
    private int? lockedConvertTabIndex;
    /// <summary>
    /// Set while OnSelectedConvertTabIndexChanged writes the locked index back, so the change
    /// handler raised by that write returns at once instead of recursing.
    /// </summary>
    private bool suppressConvertTabLock;

    /// <summary>
    /// True from just before the images-to-PDF service call until its finally block.
    /// CanEditWorkflow combines this with isConvertingPdf, so the attributes re-query the commands
    /// of both tabs: a running image job also disables opening a PDF or starting the PDF export.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditWorkflow))]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesToPdfCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelImagesToPdfCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseImageOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveImageUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveImageDownCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenPdfCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChoosePdfOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearPdfSourceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    private bool isConvertingImages;

    /// <summary>
    /// Mirror of isConvertingImages for the PDF export; it likewise re-queries the image tab's
    /// commands, since one running job blocks edits and new runs on both tabs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditWorkflow))]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelPdfToImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseImageOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveImageUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveImageDownCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenPdfCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChoosePdfOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearPdfSourceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesToPdfCommand))]
    private bool isConvertingPdf;

    /// <summary>
    /// Empty or whitespace means unset. It starts from DefaultOutputFolderResolver and is later
    /// filled from the first valid imported image only while still unset.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageOutputFolderDisplay))]
    [NotifyPropertyChangedFor(nameof(ImageNextStepTitle))]
    [NotifyPropertyChangedFor(nameof(ImageNextStepDetail))]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesToPdfCommand))]
    private string imageOutputFolder = string.Empty;

    /// <summary>
    /// Set in the constructor from the localized default base name, and rewritten after each image
    /// import when settings are present.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageNextStepTitle))]
    [NotifyPropertyChangedFor(nameof(ImageNextStepDetail))]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesToPdfCommand))]
    private string imageOutputFileName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImagePageSizeDescription))]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesToPdfCommand))]
    private ImageToPdfPageSizeOption selectedImagePageSize;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesToPdfCommand))]
    private ConvertOrientationOption selectedImageOrientation;

    /// <summary>
    /// Numeric options are kept as text so any input can be typed; TryParseIntInRange decides
    /// validity (margin 0 to 144, quality 1 to 100), and ParseRequiredInt turns the text into a
    /// number only when a request is built.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesToPdfCommand))]
    private string imageMarginPointsText = "24";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesToPdfCommand))]
    private string imageJpegQualityText = "90";

    [ObservableProperty]
    private string imageValidationMessage;

    [ObservableProperty]
    private string imagesToPdfStatus;

    [ObservableProperty]
    private string imagesToPdfResultSummary;

    [ObservableProperty]
    private bool hasImagesToPdfWorkflowResult;

    [ObservableProperty]
    private double imagesToPdfProgress;

    /// <summary>
    /// Holds only a source that validated with a page count; each open sets it to null before
    /// validating, so a failed open leaves no source rather than the previous file.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPdfSource))]
    [NotifyPropertyChangedFor(nameof(PdfSourceSummary))]
    [NotifyPropertyChangedFor(nameof(PdfNextStepTitle))]
    [NotifyPropertyChangedFor(nameof(PdfNextStepDetail))]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearPdfSourceCommand))]
    private PdfFileItem? pdfSourceFile;

    /// <summary>
    /// Re-parsed against the loaded source's page count on every refresh, and reset to this value
    /// each time a PDF opens successfully.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    private string pdfPageRangeText = "1-end";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    private PdfToImageOutputFormat selectedPdfOutputFormat;

    /// <summary>
    /// Scale must parse to 25 through 400 and quality to 1 through 100 before the export command
    /// enables.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    private string pdfScalePercentText = "100";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    private string pdfJpegQualityText = "90";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PdfOutputFolderDisplay))]
    [NotifyPropertyChangedFor(nameof(PdfNextStepTitle))]
    [NotifyPropertyChangedFor(nameof(PdfNextStepDetail))]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    private string pdfOutputFolder = string.Empty;

    /// <summary>
    /// Passed, with the source name, page number, output format and a timestamp, to
    /// ConvertOutputNameFormatter once per page; the constructor replaces it with a pattern
    /// composed from the settings when settings are given.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PdfNextStepTitle))]
    [NotifyPropertyChangedFor(nameof(PdfNextStepDetail))]
    [NotifyCanExecuteChangedFor(nameof(ConvertPdfToImagesCommand))]
    private string pdfImageNamingPattern = "{name}-page-{page}.{format}";

    [ObservableProperty]
    private string pdfValidationMessage;

    [ObservableProperty]
    private string pdfToImagesStatus;

    [ObservableProperty]
    private string pdfToImagesResultSummary;

    [ObservableProperty]
    private bool hasPdfToImagesWorkflowResult;

    [ObservableProperty]
    private double pdfToImagesProgress;

    /// <summary>
    /// Index 0 is the images-to-PDF tab and 1 the PDF-to-images tab, as ImportDroppedPathsAsync and
    /// ImportSharedPathsAsync route paths.
    /// </summary>
    [ObservableProperty]
    private int selectedConvertTabIndex;

    /// <summary>
    /// Every service except localization is optional, so a caller can supply any subset and the
    /// rest fall back to the default implementations.
    /// </summary>
    public ConvertPageViewModel(
        ILocalizationService localizationService,
        IDialogService? dialogService = null,
        IImageImportService? imageImportService = null,
        IPdfFileValidationService? pdfValidationService = null,
        IPdfConvertService? convertService = null,
        IBatchQueueService? batchQueueService = null,
        ISettingsService? settingsService = null)
        : base(
            localizationService,
            "Navigation.Convert",
            "Page.Convert.Description",
            "Page.Convert.Empty.Title",
            "Page.Convert.Empty.Description",
            ["Action.AddFiles", "Action.ConvertToPdf"])
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService ?? new WpfDialogService();
        this.imageImportService = imageImportService ?? new ImageImportService();
        this.pdfValidationService = pdfValidationService ?? new PdfFileValidationService();
        this.convertService = convertService ?? new PdfConvertService();
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.settingsService = settingsService;
        // The backing fields are assigned here rather than the generated properties: a property
        // setter would run the partial change handlers, which call the refresh methods, and those
        // read ImageFiles and the option lists before they are created below.
        imageOutputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        pdfOutputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        var defaultImageName = localizationService.GetString("Convert.Output.DefaultBaseName");
        // Without settings the name is the localized base name plus ".pdf"; with settings the
        // configured naming pattern is formatted around that base name and the current time.
        imageOutputFileName = this.settingsService is null
            ? $"{defaultImageName}.pdf"
            : SettingsOutputNameFormatter.FormatPdfName(this.settingsService.Current.DefaultOutputNamingPattern, defaultImageName, DateTimeOffset.Now);
        if (this.settingsService is not null)
        {
            // With settings, the page-image pattern is composed from the configured pattern, a
            // page suffix and a format extension, replacing the field's initial value.
            pdfImageNamingPattern = SettingsOutputNameFormatter.ComposePattern(this.settingsService.Current.DefaultOutputNamingPattern, " - page {page}", ".{format}");
        }
        imageValidationMessage = localizationService.GetString("Convert.Images.Validation.NoImages");
        imagesToPdfStatus = localizationService.GetString("Convert.Status.Ready");
        imagesToPdfResultSummary = localizationService.GetString("Convert.Images.Result.Empty");
        pdfValidationMessage = localizationService.GetString("Convert.Pdf.Validation.NoSource");
        pdfToImagesStatus = localizationService.GetString("Convert.Status.Ready");
        pdfToImagesResultSummary = localizationService.GetString("Convert.Pdf.Result.Empty");

        ImageFiles = [];
        // One option per enum value offered. The description properties find the selected value
        // here with First, which throws if the selected value has no entry.
        ImagePageSizeOptions =
        [
            new ConvertOptionViewModel<ImageToPdfPageSizeOption>(ImageToPdfPageSizeOption.Auto, "Convert.Image.PageSize.Auto", localizationService, "Convert.Image.PageSize.Auto.Description"),
            new ConvertOptionViewModel<ImageToPdfPageSizeOption>(ImageToPdfPageSizeOption.A4, "Convert.Image.PageSize.A4", localizationService, "Convert.Image.PageSize.A4.Description"),
            new ConvertOptionViewModel<ImageToPdfPageSizeOption>(ImageToPdfPageSizeOption.Letter, "Convert.Image.PageSize.Letter", localizationService, "Convert.Image.PageSize.Letter.Description"),
            new ConvertOptionViewModel<ImageToPdfPageSizeOption>(ImageToPdfPageSizeOption.FitToImage, "Convert.Image.PageSize.FitToImage", localizationService, "Convert.Image.PageSize.FitToImage.Description")
        ];
        ImageOrientationOptions =
        [
            new ConvertOptionViewModel<ConvertOrientationOption>(ConvertOrientationOption.Auto, "Convert.Image.Orientation.Auto", localizationService, "Convert.Image.Orientation.Auto.Description"),
            new ConvertOptionViewModel<ConvertOrientationOption>(ConvertOrientationOption.Portrait, "Convert.Image.Orientation.Portrait", localizationService, "Convert.Image.Orientation.Portrait.Description"),
            new ConvertOptionViewModel<ConvertOrientationOption>(ConvertOrientationOption.Landscape, "Convert.Image.Orientation.Landscape", localizationService, "Convert.Image.Orientation.Landscape.Description")
        ];
        PdfOutputFormatOptions =
        [
            new ConvertOptionViewModel<PdfToImageOutputFormat>(PdfToImageOutputFormat.Png, "Convert.Pdf.Format.Png", localizationService, "Convert.Pdf.Format.Png.Description"),
            new ConvertOptionViewModel<PdfToImageOutputFormat>(PdfToImageOutputFormat.Jpg, "Convert.Pdf.Format.Jpg", localizationService, "Convert.Pdf.Format.Jpg.Description")
        ];
    }

    public ObservableCollection<ConvertImageFileViewModel> ImageFiles { get; }

    public ObservableCollection<ConvertOptionViewModel<ConvertOrientationOption>> ImageOrientationOptions { get; }

    public ObservableCollection<ConvertOptionViewModel<ImageToPdfPageSizeOption>> ImagePageSizeOptions { get; }

    public ObservableCollection<ConvertOptionViewModel<PdfToImageOutputFormat>> PdfOutputFormatOptions { get; }

    /// <summary>
    /// Each workflow owns its own presentation instance; OnWorkflowResultPresentationChanged tells
    /// them apart by reference to set the matching flag.
    /// </summary>
    public WorkflowResultPresentation ImagesToPdfWorkflowResult { get; } = new WorkflowResultPresentation();

    public WorkflowResultPresentation PdfToImagesWorkflowResult { get; } = new WorkflowResultPresentation();

    public bool HasImageFiles => ImageFiles.Count > 0;

    public bool HasPdfSource => PdfSourceFile is not null;

    /// <summary>
    /// False for an empty list, and one invalid file keeps it false, the same rule
    /// CanConvertImagesToPdf applies.
    /// </summary>
    public bool IsImageInputReadyForNextStep =>
        ImageFiles.Count > 0 &&
        ImageFiles.All(file => file.IsValid);

    public bool IsPdfInputReadyForNextStep =>
        PdfSourceFile?.IsValid == true;

    /// <summary>
    /// The gate behind most CanExecute checks, the drop handlers and the tab lock; false while
    /// either workflow runs.
    /// </summary>
    public bool CanEditWorkflow => !IsConvertingImages && !IsConvertingPdf;

    public string AddImagesLabel => localizationService.GetString("Convert.Images.Action.Add");

    public string RemoveSelectedImagesLabel => localizationService.GetString("Import.Action.RemoveSelected");

    public string ClearImagesLabel => localizationService.GetString("Import.Action.ClearList");

    public string MoveUpLabel => localizationService.GetString("SmartRecipes.Action.MoveUp");

    public string MoveDownLabel => localizationService.GetString("SmartRecipes.Action.MoveDown");

    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");

    public string CancelLabel => localizationService.GetString("Common.Cancel");
    public string AdvancedOptionsLabel => localizationService.GetString("Convert.AdvancedOptions.Label");

    public string ImagesTabTitle => localizationService.GetString("Convert.Tab.ImagesToPdf");

    public string PdfTabTitle => localizationService.GetString("Convert.Tab.PdfToImages");

    public string ImagesDirectionTitle => localizationService.GetString("Convert.Images.Direction.Title");

    public string ImagesDirectionDescription => localizationService.GetString("Convert.Images.Direction.Description");

    public string ImagesDirectionPath => localizationService.GetString("Convert.Images.Direction.Path");

    public string ImagesTitle => localizationService.GetString("Convert.Images.Title");

    public string ImagesDescription => localizationService.GetString("Convert.Images.Description");

    public string ImageDropHint => localizationService.GetString("Convert.Images.DropHint");

    public string ImageListEmpty => localizationService.GetString("Convert.Images.Empty");

    /// <summary>
    /// Counts valid and invalid files separately and sums sizes over valid files only. For example,
    /// valid files of 1,024 and 512 bytes plus one invalid file give counts 2 and 1 and a total of
    /// "1.5 KB". Re-raised by every image refresh.
    /// </summary>
    public string ImageTotalsText =>
        localizationService.Format(
            "Convert.Images.Totals",
            ImageFiles.Count(file => file.IsValid),
            ImageFiles.Count(file => !file.IsValid),
            FormatFileSize(ImageFiles.Where(file => file.IsValid).Sum(file => file.Item.FileSize)));

    public string ImageOptionsTitle => localizationService.GetString("Convert.Images.Options.Title");

    public string ImagePageSizeLabel => localizationService.GetString("Convert.Images.PageSize.Label");

    public string ImagePageSizeDescription =>
        ImagePageSizeOptions.First(option => option.Value == SelectedImagePageSize).Description;

    public string ImageOrientationLabel => localizationService.GetString("Convert.Images.Orientation.Label");

    public string ImageOrientationDescription =>
        ImageOrientationOptions.First(option => option.Value == SelectedImageOrientation).Description;

    public string ImageMarginLabel => localizationService.GetString("Convert.Images.Margin.Label");

    public string ImageQualityLabel => localizationService.GetString("Convert.Images.Quality.Label");

    public string ImageAspectRatioNote => localizationService.GetString("Convert.Images.AspectRatio.Note");

    public string ImageOutputTitle => localizationService.GetString("Convert.Images.Output.Title");

    public string ImageOutputHint => localizationService.GetString("Convert.Images.Output.Hint");

    /// <summary>
    /// A whitespace-only folder counts as unset and shows the localized placeholder instead of a
    /// shortened path.
    /// </summary>
    public string ImageOutputFolderDisplay =>
        string.IsNullOrWhiteSpace(ImageOutputFolder)
            ? localizationService.GetString("Convert.Output.Folder.Empty")
            : PathDisplayFormatter.Shorten(ImageOutputFolder);

    public string OutputFolderLabel => localizationService.GetString("Merge.Output.Folder");

    public string ImageOutputFileNameLabel => localizationService.GetString("Merge.Output.FileName");

    public string ImageConvertLabel => localizationService.GetString("Convert.Images.Action.Run");

    public string ImageNextStepTitle => CreateImageNextStepTitle();

    public string ImageNextStepDetail => CreateImageNextStepDetail();

    public string PdfTitle => localizationService.GetString("Convert.Pdf.Title");

    public string PdfDescription => localizationService.GetString("Convert.Pdf.Description");

    public string PdfDirectionTitle => localizationService.GetString("Convert.Pdf.Direction.Title");

    public string PdfDirectionDescription => localizationService.GetString("Convert.Pdf.Direction.Description");

    public string PdfDirectionPath => localizationService.GetString("Convert.Pdf.Direction.Path");

    public string OpenPdfLabel => localizationService.GetString("Split.Action.OpenPdf");

    public string ClearPdfSourceLabel => localizationService.GetString("Import.Action.RemovePdf");

    /// <summary>
    /// The page count falls back to 0 when the item has none, though a successful open never stores
    /// such an item.
    /// </summary>
    public string PdfSourceSummary =>
        PdfSourceFile is null
            ? localizationService.GetString("Convert.Pdf.Source.None")
            : localizationService.Format(
                "Convert.Pdf.Source.Summary",
                PdfSourceFile.DisplayName,
                PdfSourceFile.PageCount ?? 0,
                FormatFileSize(PdfSourceFile.FileSize));

    public string PdfRangeLabel => localizationService.GetString("Split.Range.Label");

    public string PdfRangeExamples => localizationService.GetString("Convert.Pdf.Range.Examples");

    public string PdfFormatLabel => localizationService.GetString("Convert.Pdf.Format.Label");

    public string PdfFormatDescription =>
        PdfOutputFormatOptions.First(option => option.Value == SelectedPdfOutputFormat).Description;

    public string PdfScaleLabel => localizationService.GetString("Convert.Pdf.Scale.Label");

    public string PdfQualityLabel => localizationService.GetString("Convert.Images.Quality.Label");

    public string PdfOutputTitle => localizationService.GetString("Convert.Pdf.Output.Title");

    public string PdfOutputHint => localizationService.GetString("Convert.Pdf.Output.Hint");

    public string PdfOutputFolderDisplay =>
        string.IsNullOrWhiteSpace(PdfOutputFolder)
            ? localizationService.GetString("Convert.Output.Folder.Empty")
            : PathDisplayFormatter.Shorten(PdfOutputFolder);

    public string PdfNamingPatternLabel => localizationService.GetString("Split.NamingPattern.Label");

    public string PdfNamingPatternHint => localizationService.GetString("Convert.Pdf.NamingPattern.Hint");

    public string PdfConvertLabel => localizationService.GetString("Convert.Pdf.Action.Run");

    public string PdfNextStepTitle => CreatePdfNextStepTitle();

    public string PdfNextStepDetail => CreatePdfNextStepDetail();

    public string ProgressTitle => localizationService.GetString("Convert.Progress.Title");

    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");

    /// <summary>
    /// Called when a presentation changes; each flag is true for any state other than Empty, so
    /// clearing a tab's presentation turns its flag off.
    /// </summary>
    protected override void OnWorkflowResultPresentationChanged(WorkflowResultPresentation presentation)
    {
        base.OnWorkflowResultPresentationChanged(presentation);
        if (ReferenceEquals(presentation, ImagesToPdfWorkflowResult))
        {
            HasImagesToPdfWorkflowResult = presentation.State != WorkflowPresentationState.Empty;
        }
        else if (ReferenceEquals(presentation, PdfToImagesWorkflowResult))
        {
            HasPdfToImagesWorkflowResult = presentation.State != WorkflowPresentationState.Empty;
        }
    }

    public string SafetyNoteTitle => localizationService.GetString("SmartRecipes.Safety.Title");

    public string SafetyNote => localizationService.GetString("Convert.Safety.Note");

    /// <summary>
    /// Child items and options are refreshed first so the descriptions raised below read new text.
    /// Both refresh methods then run last, because the validation messages are stored strings that
    /// would otherwise stay in the old language.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();

        foreach (var file in ImageFiles)
        {
            file.RefreshLocalization();
        }

        foreach (var option in ImagePageSizeOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in ImageOrientationOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var option in PdfOutputFormatOptions)
        {
            option.RefreshLocalization();
        }

        OnPropertyChanged(nameof(AddImagesLabel));
        OnPropertyChanged(nameof(RemoveSelectedImagesLabel));
        OnPropertyChanged(nameof(ClearImagesLabel));
        OnPropertyChanged(nameof(MoveUpLabel));
        OnPropertyChanged(nameof(MoveDownLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(AdvancedOptionsLabel));
        OnPropertyChanged(nameof(ImagesTabTitle));
        OnPropertyChanged(nameof(PdfTabTitle));
        OnPropertyChanged(nameof(ImagesDirectionTitle));
        OnPropertyChanged(nameof(ImagesDirectionDescription));
        OnPropertyChanged(nameof(ImagesDirectionPath));
        OnPropertyChanged(nameof(ImagesTitle));
        OnPropertyChanged(nameof(ImagesDescription));
        OnPropertyChanged(nameof(ImageDropHint));
        OnPropertyChanged(nameof(ImageListEmpty));
        OnPropertyChanged(nameof(ImageTotalsText));
        OnPropertyChanged(nameof(ImageOptionsTitle));
        OnPropertyChanged(nameof(ImagePageSizeLabel));
        OnPropertyChanged(nameof(ImagePageSizeDescription));
        OnPropertyChanged(nameof(ImageOrientationLabel));
        OnPropertyChanged(nameof(ImageOrientationDescription));
        OnPropertyChanged(nameof(ImageMarginLabel));
        OnPropertyChanged(nameof(ImageQualityLabel));
        OnPropertyChanged(nameof(ImageAspectRatioNote));
        OnPropertyChanged(nameof(ImageOutputTitle));
        OnPropertyChanged(nameof(ImageOutputHint));
        OnPropertyChanged(nameof(ImageOutputFolderDisplay));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(ImageOutputFileNameLabel));
        OnPropertyChanged(nameof(ImageConvertLabel));
        OnPropertyChanged(nameof(ImageNextStepTitle));
        OnPropertyChanged(nameof(ImageNextStepDetail));
        OnPropertyChanged(nameof(PdfTitle));
        OnPropertyChanged(nameof(PdfDescription));
        OnPropertyChanged(nameof(PdfDirectionTitle));
        OnPropertyChanged(nameof(PdfDirectionDescription));
        OnPropertyChanged(nameof(PdfDirectionPath));
        OnPropertyChanged(nameof(OpenPdfLabel));
        OnPropertyChanged(nameof(ClearPdfSourceLabel));
        OnPropertyChanged(nameof(PdfSourceSummary));
        OnPropertyChanged(nameof(PdfRangeLabel));
        OnPropertyChanged(nameof(PdfRangeExamples));
        OnPropertyChanged(nameof(PdfFormatLabel));
        OnPropertyChanged(nameof(PdfFormatDescription));
        OnPropertyChanged(nameof(PdfScaleLabel));
        OnPropertyChanged(nameof(PdfQualityLabel));
        OnPropertyChanged(nameof(PdfOutputTitle));
        OnPropertyChanged(nameof(PdfOutputHint));
        OnPropertyChanged(nameof(PdfOutputFolderDisplay));
        OnPropertyChanged(nameof(PdfNamingPatternLabel));
        OnPropertyChanged(nameof(PdfNamingPatternHint));
        OnPropertyChanged(nameof(PdfConvertLabel));
        OnPropertyChanged(nameof(PdfNextStepTitle));
        OnPropertyChanged(nameof(PdfNextStepDetail));
        OnPropertyChanged(nameof(ProgressTitle));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(SafetyNoteTitle));
        OnPropertyChanged(nameof(SafetyNote));
        RefreshImageConversionState();
        RefreshPdfConversionState();
    }

    /// <summary>
    /// Multi-select picker whose filter has its catch-all entries removed; the chosen paths run
    /// through ImportImagePathsAsync, with the same filtering and duplicate checks as dropped
    /// files.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task AddImagesAsync()
    {
        var paths = await dialogService.PickFilesAsync(
            new FilePickerRequest(
                localizationService.GetString("Convert.Dialog.AddImages.Title"),
                RemoveAllFilesFilter(localizationService.GetString("Convert.Dialog.ImageFilter")),
                true));
        await ImportImagePathsAsync(paths);
    }

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task ChooseImageOutputFolderAsync()
    {
        // The dialog is awaited, so CanEditWorkflow is checked again afterwards. A folder chosen
        // once a conversion has started, or a blank result, leaves the current folder unchanged.
        var folder = await dialogService.PickFolderAsync(
            new FolderPickerRequest(localizationService.GetString("Convert.Images.Output.FolderDialogTitle")));
        if (CanEditWorkflow && !string.IsNullOrWhiteSpace(folder))
        {
            ImageOutputFolder = folder;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelectedImages))]
    private void RemoveSelectedImages()
    {
        // The selection is copied with ToArray first, because removing from ImageFiles while
        // enumerating a query over it would throw. Each removed item is unsubscribed so the page
        // stops reacting to it.
        foreach (var image in ImageFiles.Where(image => image.IsSelected).ToArray())
        {
            image.PropertyChanged -= OnImagePropertyChanged;
            ImageFiles.Remove(image);
        }

        ImagesToPdfStatus = localizationService.GetString("Import.Status.RemovedSelected");
        RefreshImageConversionState();
    }

    [RelayCommand(CanExecute = nameof(CanClearImages))]
    private void ClearImages()
    {
        // Handlers are detached before Clear, since the items cannot be enumerated afterwards.
        // Unlike removing a selection, clearing also resets progress, the result summary and the
        // result panel.
        foreach (var image in ImageFiles)
        {
            image.PropertyChanged -= OnImagePropertyChanged;
        }

        ImageFiles.Clear();
        ImagesToPdfStatus = localizationService.GetString("Import.Status.Cleared");
        ImagesToPdfResultSummary = localizationService.GetString("Convert.Images.Result.Empty");
        ImagesToPdfProgress = 0;
        ClearWorkflowResultPresentation(ImagesToPdfWorkflowResult);
        RefreshImageConversionState();
    }

    [RelayCommand(CanExecute = nameof(CanMoveImageUp))]
    private void MoveImageUp(ConvertImageFileViewModel? image)
    {
        if (image is null)
        {
            return;
        }

        // Targets one above the current index; MoveImage clamps the target, so an item already at
        // the top stays put.
        MoveImage(image, ImageFiles.IndexOf(image) - 1);
    }

    [RelayCommand(CanExecute = nameof(CanMoveImageDown))]
    private void MoveImageDown(ConvertImageFileViewModel? image)
    {
        if (image is null)
        {
            return;
        }

        // Targets one below; for the last item, clamping keeps it in place.
        MoveImage(image, ImageFiles.IndexOf(image) + 1);
    }

    [RelayCommand(CanExecute = nameof(CanConvertImagesToPdf))]
    private async Task ConvertImagesToPdfAsync()
    {
        // The request is first built with ReplaceExistingConfirmed only to plan the output path
        // for the guard. The behavior actually sent is whatever the guard decides, copied in with
        // a with-expression so every other field matches what was confirmed.
        var requestSnapshot = CreateImagesToPdfRequest(OutputCollisionBehavior.ReplaceExistingConfirmed);
        var outputGuard = new OutputReplacementGuard(localizationService, dialogService, settingsService);
        var outputDecision = await outputGuard.ConfirmIfNeededAsync(GetRequestedImagePdfOutputPaths(requestSnapshot));
        if (!outputDecision.ShouldContinue)
        {
            ImagesToPdfStatus = localizationService.GetString("Convert.Status.Cancelled");
            ImagesToPdfResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        var request = requestSnapshot with { CollisionBehavior = outputDecision.CollisionBehavior };
        // The queue item is created and started before the work, counting the image paths as its
        // items. Its cancel callback forwards to the same token source the page's Cancel command
        // uses.
        var queueItem = batchQueueService.Enqueue(
            localizationService.GetString("Convert.Queue.ImagesToPdf"),
            request.OutputFolder,
            request.ImagePaths.Count);
        batchQueueService.Start(queueItem.Id);
        imagesToPdfCancellation = new CancellationTokenSource();
        batchQueueService.RegisterCancellation(queueItem.Id, () => imagesToPdfCancellation?.Cancel());
        // Locking the tab and setting IsConvertingImages turns CanEditWorkflow off, which disables
        // editing commands on both tabs and makes the tab handler restore this tab if another is
        // selected.
        lockedConvertTabIndex = SelectedConvertTabIndex;
        IsConvertingImages = true;
        ImagesToPdfProgress = 0;
        ImagesToPdfStatus = localizationService.GetString("Convert.Status.Validating");
        ImagesToPdfResultSummary = localizationService.GetString("Convert.Images.Result.Empty");
        ClearWorkflowResultPresentation(ImagesToPdfWorkflowResult);

        // Progress<T> posts each report to the context captured here, so a report can arrive after
        // the service call returns. Every report runs through the gate, which is stopped before
        // the result is applied and again in finally.
        var progressGate = new OperationProgressGate();
        var progress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
        {
            // Math.Max keeps the bar from moving back: reports of 40 then 35 leave it at 40. Below
            // 10 percent the page status keeps its validating text and only the queue sees it;
            // from 10 on the status becomes running. The queue shows the service's message when
            // one is given.
            ImagesToPdfProgress = Math.Max(ImagesToPdfProgress, info.PercentComplete);
            var transientStatus = localizationService.GetString("Convert.Status.Validating");
            if (info.PercentComplete >= 10)
            {
                transientStatus = localizationService.GetString("Convert.Status.Running");
                ImagesToPdfStatus = transientStatus;
            }
            batchQueueService.ReportProgress(queueItem.Id, ImagesToPdfProgress, string.IsNullOrWhiteSpace(info.Message) ? transientStatus : info.Message, info.IsIndeterminate);
        }));
        try
        {
            var result = await convertService.ImagesToPdfAsync(request, progress, imagesToPdfCancellation.Token);
            progressGate.Stop();
            ApplyImagesToPdfResult(result, queueItem.Id);
        }
        finally
        {
            // The finally block runs whether the service returns or throws; it stops the gate,
            // clears the running flag and the tab lock, disposes the token source and refreshes,
            // which re-enables the commands.
            progressGate.Stop();
            IsConvertingImages = false;
            lockedConvertTabIndex = null;
            imagesToPdfCancellation?.Dispose();
            imagesToPdfCancellation = null;
            RefreshImageConversionState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelImagesToPdf))]
    private void CancelImagesToPdf()
    {
        // Null when no job runs; the command is disabled then anyway, because CanCancelImagesToPdf
        // requires IsConvertingImages.
        imagesToPdfCancellation?.Cancel();
    }

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task OpenPdfAsync()
    {
        // Single-select picker; only the first returned path is used, and a blank or absent path
        // does nothing.
        var paths = await dialogService.PickFilesAsync(
            new FilePickerRequest(
                localizationService.GetString("Import.Dialog.AddFiles.Title"),
                RemoveAllFilesFilter(localizationService.GetString("Import.Dialog.PdfFilter")),
                false));
        var path = paths.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(path))
        {
            await OpenPdfPathAsync(path);
        }
    }

    [RelayCommand(CanExecute = nameof(CanClearPdfSource))]
    private void ClearPdfSource()
    {
        // Clearing the failure key makes the refreshed validation message fall back to the
        // no-source text.
        PdfSourceFile = null;
        pdfSourceFailureMessageKey = null;
        PdfValidationMessage = localizationService.GetString("Convert.Pdf.Validation.NoSource");
        PdfToImagesStatus = localizationService.GetString("Import.Status.Cleared");
        PdfToImagesResultSummary = localizationService.GetString("Convert.Pdf.Result.Empty");
        PdfToImagesProgress = 0;
        ClearWorkflowResultPresentation(PdfToImagesWorkflowResult);
        RefreshPdfConversionState();
    }

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task ChoosePdfOutputFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(
            new FolderPickerRequest(localizationService.GetString("Convert.Pdf.Output.FolderDialogTitle")));
        if (CanEditWorkflow && !string.IsNullOrWhiteSpace(folder))
        {
            PdfOutputFolder = folder;
        }
    }

    [RelayCommand(CanExecute = nameof(CanConvertPdfToImages))]
    private async Task ConvertPdfToImagesAsync()
    {
        // Output paths are predicted from the range and naming pattern before anything runs. Their
        // count drives the many-outputs confirmation and the list drives the replace confirmation,
        // in that order; declining either stops before a queue item exists.
        var requestSnapshot = CreatePdfToImagesRequest(OutputCollisionBehavior.ReplaceExistingConfirmed);
        var request = requestSnapshot;
        // Without a page count the prediction is empty, so the guards receive no paths.
        var outputPaths = GetRequestedPdfImageOutputPaths(request, PdfSourceFile?.PageCount ?? 0);
        var manyOutputGuard = new ManyOutputConfirmationGuard(localizationService, dialogService, settingsService);
        if (!await manyOutputGuard.ConfirmIfNeededAsync(outputPaths.Count))
        {
            PdfToImagesStatus = localizationService.GetString("Convert.Status.Cancelled");
            PdfToImagesResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        var outputGuard = new OutputReplacementGuard(localizationService, dialogService, settingsService);
        var outputDecision = await outputGuard.ConfirmIfNeededAsync(outputPaths);
        if (!outputDecision.ShouldContinue)
        {
            PdfToImagesStatus = localizationService.GetString("Convert.Status.Cancelled");
            PdfToImagesResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        request = requestSnapshot with { CollisionBehavior = outputDecision.CollisionBehavior };
        // The queue item counts one input file, or passes null when the source path is empty.
        var queueItem = batchQueueService.Enqueue(
            localizationService.GetString("Convert.Queue.PdfToImages"),
            request.OutputFolder,
            string.IsNullOrWhiteSpace(request.SourcePdfPath) ? null : 1);
        batchQueueService.Start(queueItem.Id);
        pdfToImagesCancellation = new CancellationTokenSource();
        batchQueueService.RegisterCancellation(queueItem.Id, () => pdfToImagesCancellation?.Cancel());
        lockedConvertTabIndex = SelectedConvertTabIndex;
        IsConvertingPdf = true;
        PdfToImagesProgress = 0;
        PdfToImagesStatus = localizationService.GetString("Convert.Status.Validating");
        PdfToImagesResultSummary = localizationService.GetString("Convert.Pdf.Result.Empty");
        ClearWorkflowResultPresentation(PdfToImagesWorkflowResult);

        var progressGate = new OperationProgressGate();
        var progress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
        {
            // Unlike the image workflow, any report above zero percent switches the status to
            // running.
            PdfToImagesProgress = Math.Max(PdfToImagesProgress, info.PercentComplete);
            var transientStatus = localizationService.GetString("Convert.Status.Validating");
            if (info.PercentComplete > 0)
            {
                transientStatus = localizationService.GetString("Convert.Status.Running");
                PdfToImagesStatus = transientStatus;
            }
            batchQueueService.ReportProgress(queueItem.Id, PdfToImagesProgress, string.IsNullOrWhiteSpace(info.Message) ? transientStatus : info.Message, info.IsIndeterminate);
        }));
        try
        {
            var result = await convertService.PdfToImagesAsync(request, progress, pdfToImagesCancellation.Token);
            progressGate.Stop();
            ApplyPdfToImagesResult(result, queueItem.Id);
        }
        finally
        {
            progressGate.Stop();
            IsConvertingPdf = false;
            lockedConvertTabIndex = null;
            pdfToImagesCancellation?.Dispose();
            pdfToImagesCancellation = null;
            RefreshPdfConversionState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelPdfToImages))]
    private void CancelPdfToImages()
    {
        pdfToImagesCancellation?.Cancel();
    }

    /// <summary>
    /// Drop target for the image list only; ignored while a conversion runs.
    /// </summary>
    public Task ImportDroppedImagePathsAsync(IEnumerable<string> paths)
        => CanEditWorkflow ? ImportImagePathsAsync(paths) : Task.CompletedTask;

    /// <summary>
    /// General drop target that routes by tab: index 1 sends the paths to the PDF import, any other
    /// index to the image list.
    /// </summary>
    public Task ImportDroppedPathsAsync(IEnumerable<string> paths)
    {
        if (!CanEditWorkflow)
        {
            return Task.CompletedTask;
        }

        return SelectedConvertTabIndex == 1
            ? ImportDroppedPdfPathsAsync(paths)
            : ImportImagePathsAsync(paths);
    }

    public Task ImportSharedPathsAsync(IEnumerable<string> paths)
    {
        if (!CanEditWorkflow)
        {
            return Task.CompletedTask;
        }

        // A PDF in the set opens on the PDF → images tab; an image-only set goes to the images → PDF list.
        var normalized = paths
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .ToArray();
        // The first PDF in the set wins and the remaining paths are ignored on that branch.
        var firstPdf = normalized.FirstOrDefault(path =>
            Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase));
        if (firstPdf is not null)
        {
            SelectedConvertTabIndex = 1;
            return OpenPdfPathAsync(firstPdf);
        }

        SelectedConvertTabIndex = 0;
        return ImportImagePathsAsync(normalized);
    }

    /// <summary>
    /// Entry points that call the private import and open paths directly.
    /// </summary>
    public Task ImportImagePathsForTestingAsync(IEnumerable<string> paths) => ImportImagePathsAsync(paths);

    public Task OpenPdfPathForTestingAsync(string path) => OpenPdfPathAsync(path);

    public Task ImportDroppedPathsForTestingAsync(IEnumerable<string> paths) => ImportDroppedPathsAsync(paths);

    /// <summary>
    /// Public so drag reordering can pass any target index. Moving the item at index 3 of five to
    /// index 9 clamps the target to 4, and to -1 clamps it to 0; a clamped target equal to the
    /// current index changes nothing, including the status.
    /// </summary>
    public void MoveImage(ConvertImageFileViewModel sourceImage, int targetIndex)
    {
        if (!CanEditWorkflow)
        {
            return;
        }

        var sourceIndex = ImageFiles.IndexOf(sourceImage);
        if (sourceIndex < 0 || ImageFiles.Count == 0)
        {
            return;
        }

        var boundedTargetIndex = Math.Clamp(targetIndex, 0, ImageFiles.Count - 1);
        if (sourceIndex == boundedTargetIndex)
        {
            return;
        }

        ImageFiles.Move(sourceIndex, boundedTargetIndex);
        ImagesToPdfStatus = localizationService.GetString("Convert.Images.Status.Reordered");
        RefreshImageConversionState();
    }

    private async Task ImportImagePathsAsync(IEnumerable<string> paths)
    {
        if (!CanEditWorkflow)
        {
            return;
        }

        // Blank entries and paths that are not existing files, including folders, are dropped
        // first; if none remain only the status changes.
        var normalized = paths
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .ToArray();
        if (normalized.Length == 0)
        {
            ImagesToPdfStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        var imagePaths = normalized
            .Where(path => SupportedImageExtensions.Contains(Path.GetExtension(path)))
            .ToArray();
        // Example: dropping two PNG files and one text file leaves two image paths and a rejected
        // count of 1.
        var rejectedCount = normalized.Length - imagePaths.Length;

        // When every existing file has an unsupported extension, the rejected count is shown both
        // as status and as the result summary.
        if (imagePaths.Length == 0)
        {
            ImagesToPdfStatus = localizationService.Format(
                "Convert.Images.Import.ImagesOnly", rejectedCount);
            ImagesToPdfResultSummary = ImagesToPdfStatus;
            RefreshImageConversionState();
            return;
        }

        // The guard compares the new paths with the paths already listed; declining stops the
        // import, and its AllowDuplicates answer is passed on to the import service.
        var duplicateGuard = new DuplicateImportGuard(localizationService, dialogService, settingsService);
        var duplicateDecision = await duplicateGuard.ConfirmIfNeededAsync(
            imagePaths,
            ImageFiles.Select(file => file.Path));
        if (!duplicateDecision.ShouldContinue)
        {
            ImagesToPdfStatus = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        ImagesToPdfStatus = localizationService.Format("Import.Status.Validating", imagePaths.Length);
        var result = await imageImportService.ImportPathsAsync(
            imagePaths,
            ImageFiles.Select(file => file.Item),
            allowDuplicates: duplicateDecision.AllowDuplicates);

        // Every returned item is added, valid or not, and subscribed so selection changes re-query
        // RemoveSelectedImagesCommand.
        foreach (var item in result.Items)
        {
            var viewModel = new ConvertImageFileViewModel(item, localizationService);
            viewModel.PropertyChanged += OnImagePropertyChanged;
            ImageFiles.Add(viewModel);
        }

        // A folder is derived only while none is set, from the first valid image anywhere in the
        // list.
        if (string.IsNullOrWhiteSpace(ImageOutputFolder))
        {
            var firstValid = ImageFiles.FirstOrDefault(file => file.IsValid)?.Path;
            ImageOutputFolder = DefaultOutputFolderResolver.ResolveForImport(settingsService, firstValid);
        }

        // With settings, the output name is rebuilt on every import from the first valid image in
        // the whole list, not the newly added ones, overwriting any name typed earlier; it is left
        // alone when no image is valid.
        if (settingsService is not null)
        {
            var firstValidForName = ImageFiles.FirstOrDefault(file => file.IsValid)?.Path;
            if (firstValidForName is not null)
            {
                ImageOutputFileName = SettingsOutputNameFormatter.FormatPdfName(
                    settingsService.Current.DefaultOutputNamingPattern,
                    Path.GetFileNameWithoutExtension(firstValidForName),
                    DateTimeOffset.Now);
            }
        }

        // When any file was rejected the status reports only that count, instead of the imported,
        // invalid and duplicate counts; in the example above it shows the images-only message with
        // 1.
        ImagesToPdfStatus = rejectedCount > 0
            ? localizationService.Format("Convert.Images.Import.ImagesOnly", rejectedCount)
            : localizationService.Format(
                  "Import.Status.Imported",
                  result.ValidCount,
                  result.InvalidCount,
                  result.DuplicateCount);
        RefreshImageConversionState();
    }

    /// <summary>
    /// Opens one PDF as the source. Missing files and other extensions stop with a message; after
    /// the duplicate guard, the previous source, failure key and progress are cleared before
    /// validation, so a failed open leaves the tab with no source and the failure message.
    /// </summary>
    private async Task OpenPdfPathAsync(string path)
    {
        if (!CanEditWorkflow)
        {
            return;
        }

        if (!File.Exists(path))
        {
            PdfToImagesStatus = localizationService.GetString("Import.Status.NoFilesFound");
            PdfValidationMessage = PdfToImagesStatus;
            RefreshPdfConversionState();
            return;
        }

        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            PdfToImagesStatus = localizationService.GetString("Convert.Pdf.Import.PdfOnly");
            PdfValidationMessage = PdfToImagesStatus;
            RefreshPdfConversionState();
            return;
        }

        var duplicateGuard = new DuplicateImportGuard(localizationService, dialogService, settingsService);
        var duplicateDecision = await duplicateGuard.ConfirmIfNeededAsync(
            [path],
            PdfSourceFile is null ? [] : [PdfSourceFile.Path]);
        if (!duplicateDecision.ShouldContinue)
        {
            PdfToImagesStatus = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        pdfSourceFailureMessageKey = null;
        PdfSourceFile = null;
        PdfToImagesProgress = 0;
        PdfToImagesStatus = localizationService.GetString("Convert.Status.Validating");
        PdfToImagesResultSummary = localizationService.GetString("Convert.Pdf.Result.Empty");

        var result = await pdfValidationService.ValidateAsync(path);
        // A result without a page count is treated as a failure too, which lets later code read
        // PageCount.Value and lets page-range parsing rely on a count.
        if (!result.IsValid || result.PageCount is null)
        {
            pdfSourceFailureMessageKey = result.ValidationMessageKey;
            PdfValidationMessage = localizationService.GetString(result.ValidationMessageKey!);
            PdfToImagesStatus = localizationService.GetString("Convert.Status.Failed");
            RefreshPdfConversionState();
            return;
        }

        // Setting PdfSourceFile runs OnPdfSourceFileChanged; the range is reset to the whole
        // document so a range typed for the previous file is not carried over.
        PdfSourceFile = result;
        PdfPageRangeText = "1-end";
        if (string.IsNullOrWhiteSpace(PdfOutputFolder))
        {
            PdfOutputFolder = DefaultOutputFolderResolver.ResolveForImport(settingsService, result.Path);
        }
        PdfValidationMessage = localizationService.GetString("Convert.Pdf.Validation.Ready");
        PdfToImagesStatus = localizationService.Format("Split.Status.Loaded", result.DisplayName, result.PageCount.Value);
        RefreshPdfConversionState();
    }

    /// <summary>
    /// Opens only the first PDF among the dropped files. The ignored count covers every other
    /// existing file, PDF or not: dropping a.pdf, b.pdf and c.png opens a.pdf and reports 2
    /// ignored, replacing the status that OpenPdfPathAsync set.
    /// </summary>
    private async Task ImportDroppedPdfPathsAsync(IEnumerable<string> paths)
    {
        var pathArray = paths
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .ToArray();
        if (pathArray.Length == 0)
        {
            PdfToImagesStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        var pdfPaths = pathArray
            .Where(path => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (pdfPaths.Length == 0)
        {
            PdfToImagesStatus = localizationService.GetString("Convert.Pdf.Import.PdfOnly");
            PdfValidationMessage = PdfToImagesStatus;
            RefreshPdfConversionState();
            return;
        }

        var selectedPath = pdfPaths[0];
        await OpenPdfPathAsync(selectedPath);
        var ignoredCount = pathArray.Length - 1;
        if (ignoredCount > 0)
        {
            PdfToImagesStatus = localizationService.Format("Convert.Pdf.Import.SinglePdfOnly", ignoredCount);
        }
    }

    /// <summary>
    /// Builds the service request from current fields, with only valid image paths in list order.
    /// ParseRequiredInt throws on text that is not plain digits, so this runs only after
    /// CanConvertImagesToPdf has passed, as it does from the convert command.
    /// </summary>
    private ImagesToPdfRequest CreateImagesToPdfRequest(
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename) =>
        new(
            ImageFiles.Where(file => file.IsValid).Select(file => file.Path).ToArray(),
            SelectedImagePageSize,
            SelectedImageOrientation,
            ParseRequiredInt(ImageMarginPointsText),
            ParseRequiredInt(ImageJpegQualityText),
            ImageOutputFolder,
            ImageOutputFileName,
            collisionBehavior);

    /// <summary>
    /// Same contract for the PDF export; the source path is empty when no PDF is loaded.
    /// </summary>
    private PdfToImagesRequest CreatePdfToImagesRequest(
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename) =>
        new(
            PdfSourceFile?.Path ?? string.Empty,
            PdfPageRangeText,
            SelectedPdfOutputFormat,
            ParseRequiredInt(PdfScalePercentText),
            ParseRequiredInt(PdfJpegQualityText),
            PdfOutputFolder,
            PdfImageNamingPattern,
            collisionBehavior);

    /// <summary>
    /// Returns a one-element list holding the planned final path. IO, access, argument and
    /// not-supported exceptions from planning are caught and yield an empty list, so the guard gets
    /// no path to check.
    /// </summary>
    private IReadOnlyList<string> GetRequestedImagePdfOutputPaths(ImagesToPdfRequest request)
    {
        try
        {
            var planner = new OutputPlanningService();
            return new[]
            {
                planner.CreatePlan(
                    request.OutputFolder,
                    request.OutputFileName,
                    request.ImagePaths,
                    OutputCollisionBehavior.ReplaceExistingConfirmed).FinalPath
            };
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return [];
        }
    }

    /// <summary>
    /// Predicts one full path per page number the parsed range selects. One timestamp is taken so
    /// every name is formatted with the same time; each name is sanitized, joined to the output
    /// folder and made absolute. A zero page count or an unparsable range gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> GetRequestedPdfImageOutputPaths(PdfToImagesRequest request, int pageCount)
    {
        if (pageCount <= 0)
        {
            return [];
        }

        var rangeResult = PageRangeSpec.Parse(request.PageRangeText, pageCount);
        if (!rangeResult.IsSuccess || rangeResult.Spec is null)
        {
            return [];
        }

        var sourceName = Path.GetFileNameWithoutExtension(request.SourcePdfPath);
        var timestamp = DateTimeOffset.Now;
        return rangeResult.Spec.GetPageNumbers(pageCount)
            .Select(page => ConvertOutputNameFormatter.FormatPageImageName(
                request.NamingPattern,
                sourceName,
                page,
                request.OutputFormat,
                timestamp))
            .Select(SanitizeOutputFileName)
            .Select(name => Path.GetFullPath(Path.Combine(request.OutputFolder, name)))
            .ToArray();
    }

    /// <summary>
    /// Sanitizes a generated name, passing a fixed fallback name to the sanitizer.
    /// </summary>
    private static string SanitizeOutputFileName(string fileName) =>
        SafeFileNameSanitizer.Sanitize(fileName, "Taldetix Convert");

    /// <summary>
    /// Maps the service result onto the images tab and the queue item; every branch ends the queue
    /// item as completed, cancelled or failed. Only success sets progress to 100, so a cancelled or
    /// failed run keeps the last reported value.
    /// </summary>
    private void ApplyImagesToPdfResult(PdfConvertResult result, Guid queueItemId)
    {
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                ImagesToPdfProgress = 100;
                ImagesToPdfStatus = localizationService.GetString("Convert.Status.Completed");
                ImagesToPdfResultSummary = localizationService.Format(
                    "Convert.Images.Result.Success",
                    result.OutputCount,
                    result.OutputPaths.FirstOrDefault() ?? string.Empty,
                    FormatFileSize(result.OriginalTotalSize),
                    FormatFileSize(result.OutputTotalSize),
                    result.Elapsed.TotalSeconds);
                // The result panel gets the summary, the output paths and an original-to-output
                // size line, with the convert command as primary action and the clear command as
                // secondary.
                ShowSuccessfulWorkflowResult(
                    ImagesToPdfResultSummary,
                    result.OutputPaths,
                    $"{FormatFileSize(result.OriginalTotalSize)} → {FormatFileSize(result.OutputTotalSize)}",
                    ImagesToPdfWorkflowResult,
                    ConvertImagesToPdfCommand,
                    ClearImagesCommand);
                batchQueueService.Complete(queueItemId, ImagesToPdfResultSummary, result.OutputPaths);
                break;
            case OperationResultStatus.UserCancelled:
                ImagesToPdfStatus = localizationService.GetString("Convert.Status.Cancelled");
                ImagesToPdfResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(
                    WorkflowPresentationState.Cancelled,
                    ImagesToPdfResultSummary,
                    primaryCommand: ConvertImagesToPdfCommand,
                    secondaryCommand: ClearImagesCommand,
                    presentation: ImagesToPdfWorkflowResult);
                batchQueueService.Cancel(queueItemId);
                break;
            case OperationResultStatus.ValidationFailure:
                ImagesToPdfStatus = localizationService.GetString("Convert.Status.Failed");
                // A failure without its own message key falls back to the generic
                // no-originals-changed text, as the default branch uses.
                ImagesToPdfResultSummary = localizationService.GetString(
                    result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(
                    WorkflowPresentationState.Error,
                    ImagesToPdfResultSummary,
                    primaryCommand: ConvertImagesToPdfCommand,
                    secondaryCommand: ClearImagesCommand,
                    presentation: ImagesToPdfWorkflowResult);
                batchQueueService.Fail(queueItemId, ImagesToPdfResultSummary);
                break;
            default:
                ImagesToPdfStatus = localizationService.GetString("Convert.Status.Failed");
                ImagesToPdfResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(
                    WorkflowPresentationState.Error,
                    ImagesToPdfResultSummary,
                    primaryCommand: ConvertImagesToPdfCommand,
                    secondaryCommand: ClearImagesCommand,
                    presentation: ImagesToPdfWorkflowResult);
                batchQueueService.Fail(queueItemId, ImagesToPdfResultSummary);
                break;
        }
    }

    /// <summary>
    /// Same mapping for the PDF export; its success summary and size line show only the output
    /// total.
    /// </summary>
    private void ApplyPdfToImagesResult(PdfConvertResult result, Guid queueItemId)
    {
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                PdfToImagesProgress = 100;
                PdfToImagesStatus = localizationService.GetString("Convert.Status.Completed");
                PdfToImagesResultSummary = localizationService.Format(
                    "Convert.Pdf.Result.Success",
                    result.OutputCount,
                    FormatFileSize(result.OutputTotalSize),
                    result.Elapsed.TotalSeconds);
                ShowSuccessfulWorkflowResult(
                    PdfToImagesResultSummary,
                    result.OutputPaths,
                    FormatFileSize(result.OutputTotalSize),
                    PdfToImagesWorkflowResult,
                    ConvertPdfToImagesCommand,
                    ClearPdfSourceCommand);
                batchQueueService.Complete(queueItemId, PdfToImagesResultSummary, result.OutputPaths);
                break;
            case OperationResultStatus.UserCancelled:
                PdfToImagesStatus = localizationService.GetString("Convert.Status.Cancelled");
                PdfToImagesResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(
                    WorkflowPresentationState.Cancelled,
                    PdfToImagesResultSummary,
                    primaryCommand: ConvertPdfToImagesCommand,
                    secondaryCommand: ClearPdfSourceCommand,
                    presentation: PdfToImagesWorkflowResult);
                batchQueueService.Cancel(queueItemId);
                break;
            case OperationResultStatus.ValidationFailure:
                PdfToImagesStatus = localizationService.GetString("Convert.Status.Failed");
                PdfToImagesResultSummary = localizationService.GetString(
                    result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(
                    WorkflowPresentationState.Error,
                    PdfToImagesResultSummary,
                    primaryCommand: ConvertPdfToImagesCommand,
                    secondaryCommand: ClearPdfSourceCommand,
                    presentation: PdfToImagesWorkflowResult);
                batchQueueService.Fail(queueItemId, PdfToImagesResultSummary);
                break;
            default:
                PdfToImagesStatus = localizationService.GetString("Convert.Status.Failed");
                PdfToImagesResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(
                    WorkflowPresentationState.Error,
                    PdfToImagesResultSummary,
                    primaryCommand: ConvertPdfToImagesCommand,
                    secondaryCommand: ClearPdfSourceCommand,
                    presentation: PdfToImagesWorkflowResult);
                batchQueueService.Fail(queueItemId, PdfToImagesResultSummary);
                break;
        }
    }

    /// <summary>
    /// Conditions are checked left to right and stop at the first false. The next-step texts and
    /// the validation message test the same conditions in the same order, so changing a rule here
    /// means changing it there too.
    /// </summary>
    private bool CanConvertImagesToPdf() =>
        CanEditWorkflow &&
        ImageFiles.Count > 0 &&
        ImageFiles.All(file => file.IsValid) &&
        !string.IsNullOrWhiteSpace(ImageOutputFolder) &&
        !string.IsNullOrWhiteSpace(ImageOutputFileName) &&
        TryParseIntInRange(ImageMarginPointsText, 0, 144, out _) &&
        TryParseIntInRange(ImageJpegQualityText, 1, 100, out _);

    private bool CanCancelImagesToPdf() => IsConvertingImages;

    /// <summary>
    /// Requires at least one selected item; OnImagePropertyChanged re-queries this when a selection
    /// changes.
    /// </summary>
    private bool CanRemoveSelectedImages() => CanEditWorkflow && ImageFiles.Any(file => file.IsSelected);

    private bool CanClearImages() => CanEditWorkflow && ImageFiles.Count > 0;

    private bool CanMoveImageUp(ConvertImageFileViewModel? image) =>
        CanEditWorkflow && image is not null && ImageFiles.IndexOf(image) > 0;

    /// <summary>
    /// A null or unlisted item gets index -1 and fails the lower bound; the last item fails the
    /// upper bound.
    /// </summary>
    private bool CanMoveImageDown(ConvertImageFileViewModel? image)
    {
        var index = image is null ? -1 : ImageFiles.IndexOf(image);
        return CanEditWorkflow && index >= 0 && index < ImageFiles.Count - 1;
    }

    /// <summary>
    /// PageRangeSpec.Parse receives the source's page count, so a range valid for one PDF can
    /// become invalid after another is opened.
    /// </summary>
    private bool CanConvertPdfToImages() =>
        CanEditWorkflow &&
        PdfSourceFile is not null &&
        !string.IsNullOrWhiteSpace(PdfOutputFolder) &&
        !string.IsNullOrWhiteSpace(PdfImageNamingPattern) &&
        PageRangeSpec.Parse(PdfPageRangeText, PdfSourceFile.PageCount).IsSuccess &&
        TryParseIntInRange(PdfScalePercentText, 25, 400, out _) &&
        TryParseIntInRange(PdfJpegQualityText, 1, 100, out _);

    private bool CanCancelPdfToImages() => IsConvertingPdf;

    private bool CanClearPdfSource() => CanEditWorkflow && PdfSourceFile is not null;

    /// <summary>
    /// Only selection changes matter here; other property changes on an item are ignored.
    /// </summary>
    private void OnImagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConvertImageFileViewModel.IsSelected))
        {
            RemoveSelectedImagesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The field attributes already raise the property and command notifications; these handlers
    /// add the recomputed validation message and the remaining derived values.
    /// </summary>
    partial void OnImageOutputFolderChanged(string value) => RefreshImageConversionState();

    partial void OnImageOutputFileNameChanged(string value) => RefreshImageConversionState();

    partial void OnSelectedImagePageSizeChanged(ImageToPdfPageSizeOption value)
    {
        OnPropertyChanged(nameof(ImagePageSizeDescription));
        RefreshImageConversionState();
    }

    /// <summary>
    /// ImageOrientationDescription has no attribute on its field, so it is raised here by hand.
    /// </summary>
    partial void OnSelectedImageOrientationChanged(ConvertOrientationOption value)
    {
        OnPropertyChanged(nameof(ImageOrientationDescription));
        RefreshImageConversionState();
    }

    partial void OnImageMarginPointsTextChanged(string value) => RefreshImageConversionState();

    partial void OnImageJpegQualityTextChanged(string value) => RefreshImageConversionState();

    /// <summary>
    /// Raising these again and refreshing also recomputes the stored validation message and the PDF
    /// commands.
    /// </summary>
    partial void OnPdfSourceFileChanged(PdfFileItem? value)
    {
        OnPropertyChanged(nameof(HasPdfSource));
        OnPropertyChanged(nameof(PdfSourceSummary));
        RefreshPdfConversionState();
    }

    partial void OnPdfPageRangeTextChanged(string value) => RefreshPdfConversionState();

    partial void OnSelectedPdfOutputFormatChanged(PdfToImageOutputFormat value)
    {
        OnPropertyChanged(nameof(PdfFormatDescription));
        RefreshPdfConversionState();
    }

    partial void OnPdfScalePercentTextChanged(string value) => RefreshPdfConversionState();

    partial void OnPdfJpegQualityTextChanged(string value) => RefreshPdfConversionState();

    partial void OnPdfOutputFolderChanged(string value) => RefreshPdfConversionState();

    partial void OnPdfImageNamingPatternChanged(string value) => RefreshPdfConversionState();

    /// <summary>
    /// Returns when the write came from itself, editing is allowed, no tab is locked or the new
    /// value is the locked one; otherwise it writes the locked index back under the suppress flag.
    /// ImportSharedPathsAsync switches tabs only while editing is allowed, so it never meets the
    /// lock.
    /// </summary>
    partial void OnSelectedConvertTabIndexChanged(int value)
    {
        if (suppressConvertTabLock ||
            CanEditWorkflow ||
            lockedConvertTabIndex is not int lockedIndex ||
            value == lockedIndex)
        {
            return;
        }

        suppressConvertTabLock = true;
        try
        {
            SelectedConvertTabIndex = lockedIndex;
        }
        finally
        {
            suppressConvertTabLock = false;
        }
    }

    /// <summary>
    /// Central refresh for the images tab. The validation message is stored, so it is recomputed
    /// here, and the computed properties and list commands are re-queried, since collection changes
    /// raise nothing for them on their own.
    /// </summary>
    private void RefreshImageConversionState()
    {
        ImageValidationMessage = CreateImageValidationMessage();
        OnPropertyChanged(nameof(HasImageFiles));
        OnPropertyChanged(nameof(IsImageInputReadyForNextStep));
        OnPropertyChanged(nameof(ImageTotalsText));
        OnPropertyChanged(nameof(ImageOutputFolderDisplay));
        OnPropertyChanged(nameof(ImageNextStepTitle));
        OnPropertyChanged(nameof(ImageNextStepDetail));
        ConvertImagesToPdfCommand.NotifyCanExecuteChanged();
        CancelImagesToPdfCommand.NotifyCanExecuteChanged();
        RemoveSelectedImagesCommand.NotifyCanExecuteChanged();
        ClearImagesCommand.NotifyCanExecuteChanged();
        MoveImageUpCommand.NotifyCanExecuteChanged();
        MoveImageDownCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// PDF counterpart of RefreshImageConversionState, also run after every open attempt and after
    /// each export ends.
    /// </summary>
    private void RefreshPdfConversionState()
    {
        PdfValidationMessage = CreatePdfValidationMessage();
        OnPropertyChanged(nameof(HasPdfSource));
        OnPropertyChanged(nameof(IsPdfInputReadyForNextStep));
        OnPropertyChanged(nameof(PdfSourceSummary));
        OnPropertyChanged(nameof(PdfOutputFolderDisplay));
        OnPropertyChanged(nameof(PdfNextStepTitle));
        OnPropertyChanged(nameof(PdfNextStepDetail));
        ConvertPdfToImagesCommand.NotifyCanExecuteChanged();
        CancelPdfToImagesCommand.NotifyCanExecuteChanged();
        ClearPdfSourceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The first failing condition wins, in CanConvertImagesToPdf order: with no folder and a bad
    /// margin, the folder title shows. Margin and quality share one advanced-options hint.
    /// </summary>
    private string CreateImageNextStepTitle()
    {
        if (ImageFiles.Count == 0)
        {
            return localizationService.GetString("Convert.Images.NextStep.Add.Title");
        }

        if (ImageFiles.Any(file => !file.IsValid))
        {
            return localizationService.GetString("Convert.Images.NextStep.Review.Title");
        }

        if (string.IsNullOrWhiteSpace(ImageOutputFolder))
        {
            return localizationService.GetString("Convert.Images.NextStep.Folder.Title");
        }

        if (string.IsNullOrWhiteSpace(ImageOutputFileName))
        {
            return localizationService.GetString("Convert.Images.NextStep.Name.Title");
        }

        if (!TryParseIntInRange(ImageMarginPointsText, 0, 144, out _) ||
            !TryParseIntInRange(ImageJpegQualityText, 1, 100, out _))
        {
            return localizationService.GetString("Convert.NextStep.Advanced.Title");
        }

        return localizationService.GetString("Convert.Images.NextStep.Ready.Title");
    }

    /// <summary>
    /// Same order as the title, so both always describe the same step; the review and folder
    /// details carry the invalid and valid file counts.
    /// </summary>
    private string CreateImageNextStepDetail()
    {
        if (ImageFiles.Count == 0)
        {
            return localizationService.GetString("Convert.Images.NextStep.Add.Detail");
        }

        var invalidCount = ImageFiles.Count(file => !file.IsValid);
        if (invalidCount > 0)
        {
            return localizationService.Format("Convert.Images.NextStep.Review.Detail", invalidCount);
        }

        if (string.IsNullOrWhiteSpace(ImageOutputFolder))
        {
            return localizationService.Format("Convert.Images.NextStep.Folder.Detail", ImageFiles.Count(file => file.IsValid));
        }

        if (string.IsNullOrWhiteSpace(ImageOutputFileName))
        {
            return localizationService.GetString("Convert.Images.NextStep.Name.Detail");
        }

        if (!TryParseIntInRange(ImageMarginPointsText, 0, 144, out _) ||
            !TryParseIntInRange(ImageJpegQualityText, 1, 100, out _))
        {
            return localizationService.GetString("Convert.NextStep.Advanced.Detail");
        }

        return localizationService.GetString("Convert.Images.NextStep.Ready.Detail");
    }

    /// <summary>
    /// Checks run in CanConvertPdfToImages order: source, folder, naming pattern, range, then scale
    /// and quality together.
    /// </summary>
    private string CreatePdfNextStepTitle()
    {
        if (PdfSourceFile is null)
        {
            return localizationService.GetString("Convert.Pdf.NextStep.Open.Title");
        }

        if (string.IsNullOrWhiteSpace(PdfOutputFolder))
        {
            return localizationService.GetString("Convert.Pdf.NextStep.Folder.Title");
        }

        if (string.IsNullOrWhiteSpace(PdfImageNamingPattern))
        {
            return localizationService.GetString("Convert.Pdf.NextStep.Name.Title");
        }

        if (!PageRangeSpec.Parse(PdfPageRangeText, PdfSourceFile.PageCount).IsSuccess)
        {
            return localizationService.GetString("Convert.Pdf.NextStep.Range.Title");
        }

        if (!TryParseIntInRange(PdfScalePercentText, 25, 400, out _) ||
            !TryParseIntInRange(PdfJpegQualityText, 1, 100, out _))
        {
            return localizationService.GetString("Convert.NextStep.Advanced.Title");
        }

        return localizationService.GetString("Convert.Pdf.NextStep.Ready.Title");
    }

    private string CreatePdfNextStepDetail()
    {
        if (PdfSourceFile is null)
        {
            return localizationService.GetString("Convert.Pdf.NextStep.Open.Detail");
        }

        if (string.IsNullOrWhiteSpace(PdfOutputFolder))
        {
            return localizationService.GetString("Convert.Pdf.NextStep.Folder.Detail");
        }

        if (string.IsNullOrWhiteSpace(PdfImageNamingPattern))
        {
            return localizationService.GetString("Convert.Pdf.NextStep.Name.Detail");
        }

        if (!PageRangeSpec.Parse(PdfPageRangeText, PdfSourceFile.PageCount).IsSuccess)
        {
            return localizationService.GetString("Convert.Pdf.NextStep.Range.Detail");
        }

        if (!TryParseIntInRange(PdfScalePercentText, 25, 400, out _) ||
            !TryParseIntInRange(PdfJpegQualityText, 1, 100, out _))
        {
            return localizationService.GetString("Convert.NextStep.Advanced.Detail");
        }

        return localizationService.GetString("Convert.Pdf.NextStep.Ready.Detail");
    }

    /// <summary>
    /// Same order as the next-step texts, but margin and quality get separate messages here, and
    /// the ready message carries the image count.
    /// </summary>
    private string CreateImageValidationMessage()
    {
        if (ImageFiles.Count == 0)
        {
            return localizationService.GetString("Convert.Images.Validation.NoImages");
        }

        var invalidCount = ImageFiles.Count(file => !file.IsValid);
        if (invalidCount > 0)
        {
            return localizationService.Format("Convert.Images.Validation.InvalidImages", invalidCount);
        }

        if (string.IsNullOrWhiteSpace(ImageOutputFolder))
        {
            return localizationService.GetString("Validation.ChooseOutputFolder");
        }

        if (string.IsNullOrWhiteSpace(ImageOutputFileName))
        {
            return localizationService.GetString("Convert.Validation.OutputFileNameRequired");
        }

        if (!TryParseIntInRange(ImageMarginPointsText, 0, 144, out _))
        {
            return localizationService.GetString("Convert.Validation.MarginInvalid");
        }

        if (!TryParseIntInRange(ImageJpegQualityText, 1, 100, out _))
        {
            return localizationService.GetString("Convert.Validation.QualityInvalid");
        }

        return localizationService.Format("Convert.Images.Validation.Ready", ImageFiles.Count);
    }

    /// <summary>
    /// With no source, shows the stored failure key if the last open failed. A failing range shows
    /// the key reported by the parser, or a generic one.
    /// </summary>
    private string CreatePdfValidationMessage()
    {
        if (PdfSourceFile is null)
        {
            return localizationService.GetString(pdfSourceFailureMessageKey ?? "Convert.Pdf.Validation.NoSource");
        }

        if (string.IsNullOrWhiteSpace(PdfOutputFolder))
        {
            return localizationService.GetString("Validation.ChooseOutputFolder");
        }

        if (string.IsNullOrWhiteSpace(PdfImageNamingPattern))
        {
            return localizationService.GetString("Convert.Validation.NamingPatternRequired");
        }

        var range = PageRangeSpec.Parse(PdfPageRangeText, PdfSourceFile.PageCount);
        if (!range.IsSuccess)
        {
            return localizationService.GetString(range.ValidationMessageKey ?? "Validation.PageRange.Invalid");
        }

        if (!TryParseIntInRange(PdfScalePercentText, 25, 400, out _))
        {
            return localizationService.GetString("Convert.Validation.ScaleInvalid");
        }

        if (!TryParseIntInRange(PdfJpegQualityText, 1, 100, out _))
        {
            return localizationService.GetString("Convert.Validation.QualityInvalid");
        }

        return localizationService.GetString("Convert.Pdf.Validation.Ready");
    }

    /// <summary>
    /// NumberStyles.None accepts digits only: "24" parses, while " 24", "+24", "-1" or "1,000"
    /// throw, as does a value above int.MaxValue.
    /// </summary>
    private static int ParseRequiredInt(string value)
        => int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>
    /// Same digits-only rule without throwing; text or overflow returns false. With the margin
    /// range 0 to 144, "150" fails and "0" passes.
    /// </summary>
    private static bool TryParseIntInRange(string value, int min, int max, out int result)
        => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result)
           && result >= min
           && result <= max;

    /// <summary>
    /// Uses steps of 1024 with one optional decimal: 1023 gives "1023 B", 1536 gives "1.5 KB",
    /// 3,145,728 gives "3 MB". Larger sizes stay in MB. Interpolation uses the current culture, so
    /// the decimal separator may be a comma.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var kilobytes = bytes / 1024d;
        if (kilobytes < 1024)
        {
            return $"{kilobytes:0.#} KB";
        }

        var megabytes = kilobytes / 1024d;
        return $"{megabytes:0.#} MB";
    }

    /// <summary>
    /// Takes a "label|patterns" pair filter and drops pairs whose patterns include "*.*". For
    /// "Images|*.png;*.jpg|All files|*.*" the result is "Images|*.png;*.jpg". Blank input, an odd
    /// number of parts, or a filter whose pairs are all catch-alls comes back unchanged.
    /// </summary>
    private static string RemoveAllFilesFilter(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return filter;
        }

        var parts = filter.Split('|');
        if (parts.Length < 2 || parts.Length % 2 != 0)
        {
            return filter;
        }

        var kept = new List<string>();
        for (var i = 0; i < parts.Length; i += 2)
        {
            var label = parts[i];
            var patterns = parts[i + 1];
            var isCatchAll = patterns
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(part => part.Equals("*.*", StringComparison.Ordinal));
            if (isCatchAll)
            {
                continue;
            }

            kept.Add(label);
            kept.Add(patterns);
        }

        return kept.Count == 0 ? filter : string.Join('|', kept);
    }
}
