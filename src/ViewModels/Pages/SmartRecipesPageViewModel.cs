/*
 * Runs multi-step PDF recipes for one page. The user picks a recipe, imports files, chooses an
 * output folder and options. A run then either compresses the inputs, or, for the "clean-scanned"
 * recipe, corrects the first input, optionally runs OCR and compression on it inside a temporary
 * folder, and commits one final file. Observable properties hold the form state. Their change
 * hooks and explicit notifications keep derived texts, target-size presets and command
 * availability in step. Three busy flags (recipe run, OCR language install, correction component
 * install) lock editing together. OCR language packs and the correction engine state load in the
 * background and reload when their services raise change events.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public partial class SmartRecipesPageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    /// <summary>
    /// localizationService is used exactly as passed. The constructor replaces every other service
    /// below with a default instance when it receives null, except featurePreviewNoticeCoordinator
    /// and settingsService, so only those two are null-checked where they are used.
    /// </summary>
    private readonly ILocalizationService localizationService;
    private readonly IFileImportService fileImportService;
    private readonly IDialogService dialogService;
    private readonly IBatchQueueService batchQueueService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IPdfCompressService compressService;
    private readonly IOcrService ocrService;
    private readonly IOcrLanguagePackService ocrLanguagePackService;
    private readonly IDocumentCorrectionEnginePackageService documentCorrectionEnginePackageService;
    private readonly IDocumentCorrectionService documentCorrectionService;
    private readonly IFeaturePreviewNoticeCoordinator? featurePreviewNoticeCoordinator;
    /// <summary>
    /// When null, output names fall back to fixed default patterns, and DefaultOutputFolderResolver
    /// picks the initial folder without settings.
    /// </summary>
    private readonly ISettingsService? settingsService;
    private readonly IAppLogger logger;
    /// <summary>
    /// Created just before each run starts and disposed in RunRecipeAsync's finally block. Both
    /// CancelRecipe and the callback registered with the batch queue cancel through this field, so
    /// it must be set before that callback is registered.
    /// </summary>
    private CancellationTokenSource? runCancellation;
    /// <summary>
    /// Replaced on every component install. Any earlier source is cancelled and disposed first, so
    /// a previous download or repair is asked to stop before a new one starts.
    /// </summary>
    private CancellationTokenSource? componentOperationCancellation;
    /// <summary>
    /// Shared by single-language and bulk installs and set back to null in both finally blocks.
    /// CancelOcrLanguageInstall therefore does nothing when no install is active.
    /// </summary>
    private CancellationTokenSource? ocrLanguageOperationCancellation;
    /// <summary>
    /// Points at the item being installed so the status texts keep describing it even after a
    /// reload replaces SelectedOcrLanguage with a freshly built view model.
    /// </summary>
    private OcrLanguagePackViewModel? ocrLanguageBeingInstalled;
    /// <summary>
    /// Extra result text that pipeline stages add during one run. It is appended to the final
    /// summary and cleared at the start of every run.
    /// </summary>
    private string? pendingRunResultSuffix;
    /// <summary>
    /// Set by AppendPendingPartialResultSuffix when an optional stage failed or OCR reported page
    /// failures. It turns a run that produced files into a Partial presentation instead of a
    /// success.
    /// </summary>
    private bool pendingRunIsPartial;

    /// <summary>
    /// Every recipe-dependent text and flag is listed so the generated setter announces them
    /// together. The remaining refresh work (defaults, presets, command states) happens in
    /// OnSelectedRecipeChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedRecipeSteps))]
    [NotifyPropertyChangedFor(nameof(ShowsTargetSize))]
    [NotifyPropertyChangedFor(nameof(ShowsCleanMetadataOption))]
    [NotifyPropertyChangedFor(nameof(ShowsOcrOption))]
    [NotifyPropertyChangedFor(nameof(ShowsCompressOption))]
    [NotifyPropertyChangedFor(nameof(SelectedRecipeName))]
    [NotifyPropertyChangedFor(nameof(SelectedRecipeDescription))]
    [NotifyPropertyChangedFor(nameof(SelectedRecipeFilesNeeded))]
    [NotifyPropertyChangedFor(nameof(SelectedRecipeExpectedOutput))]
    [NotifyPropertyChangedFor(nameof(SelectedRecipePathSummary))]
    [NotifyPropertyChangedFor(nameof(TargetSizeConnectionHint))]
    [NotifyPropertyChangedFor(nameof(HasTargetSizeOptions))]
    [NotifyPropertyChangedFor(nameof(ShowsTargetSizePicker))]
    [NotifyPropertyChangedFor(nameof(InputCountIsValid))]
    [NotifyPropertyChangedFor(nameof(InputContractMessage))]
    [NotifyPropertyChangedFor(nameof(HasInputContractWarning))]
    [NotifyPropertyChangedFor(nameof(NextStepDescription))]
    private SmartRecipeDefinitionViewModel? selectedRecipe;

    /// <summary>
    /// While a run is active, only cancellation stays available. Add, choose-folder and remove are
    /// locked through IsWorkflowMutable, which depends on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunRecipeCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelRecipeCommand))]
    [NotifyPropertyChangedFor(nameof(IsWorkflowMutable))]
    [NotifyCanExecuteChangedFor(nameof(AddFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveInputFileCommand))]
    private bool isRunning;

    /// <summary>
    /// Ranges 0 to 100. RunRecipeAsync caps updates at 99 while the pipeline runs and writes 100
    /// only after it returns.
    /// </summary>
    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private string workflowStatus = string.Empty;

    [ObservableProperty]
    private string resultSummary = string.Empty;

    /// <summary>
    /// Changes here reach the planned path texts and the next-step hint. OnOutputFolderChanged also
    /// refreshes the primary action and the run command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlannedOutputPath))]
    [NotifyPropertyChangedFor(nameof(PlannedOutputPathDisplay))]
    [NotifyPropertyChangedFor(nameof(OutputFolderDisplay))]
    [NotifyPropertyChangedFor(nameof(NextStepDescription))]
    private string outputFolder = string.Empty;

    [ObservableProperty]
    private bool cleanMetadataOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextStepDescription))]
    private bool ocrOption;

    /// <summary>
    /// Either the synthetic all-languages entry, which ReloadOcrLanguagesAsync always places at
    /// index 0, or one specific pack. It stays null until the first language load finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedOcrLanguageStatusText))]
    [NotifyPropertyChangedFor(nameof(SelectedOcrLanguageDetailText))]
    [NotifyPropertyChangedFor(nameof(NextStepDescription))]
    [NotifyCanExecuteChangedFor(nameof(InstallSelectedOcrLanguageCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunRecipeCommand))]
    private OcrLanguagePackViewModel? selectedOcrLanguage;

    /// <summary>
    /// True during both single and bulk installs. It blocks the run and editing commands, and it
    /// makes OnOcrLanguagePacksChanged skip its reload, because the install paths reload the list
    /// themselves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedOcrLanguageStatusText))]
    [NotifyCanExecuteChangedFor(nameof(InstallSelectedOcrLanguageCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelOcrLanguageInstallCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunRecipeCommand))]
    [NotifyPropertyChangedFor(nameof(IsWorkflowMutable))]
    [NotifyCanExecuteChangedFor(nameof(AddFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveInputFileCommand))]
    private bool isOcrLanguageBusy;

    [ObservableProperty]
    private double ocrLanguageProgress;

    [ObservableProperty]
    private bool compressOption;

    /// <summary>
    /// Mirrors the package service state. Ready and UpdateAvailable both count as usable for the
    /// clean-scanned recipe, and every other state shows the download, update or repair gate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDocumentCorrectionEngineReady))]
    [NotifyPropertyChangedFor(nameof(ShowsDocumentCorrectionGate))]
    [NotifyPropertyChangedFor(nameof(DocumentCorrectionComponentActionLabel))]
    [NotifyPropertyChangedFor(nameof(DocumentCorrectionComponentStateText))]
    [NotifyPropertyChangedFor(nameof(NextStepDescription))]
    [NotifyCanExecuteChangedFor(nameof(InstallDocumentCorrectionComponentCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunRecipeCommand))]
    private DocumentCorrectionEngineState correctionEngineState;

    /// <summary>
    /// Blocks the run and the editing commands while a correction component download, update or
    /// repair is in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentCorrectionComponentProgressText))]
    [NotifyCanExecuteChangedFor(nameof(InstallDocumentCorrectionComponentCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelDocumentCorrectionComponentCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunRecipeCommand))]
    [NotifyPropertyChangedFor(nameof(IsWorkflowMutable))]
    [NotifyCanExecuteChangedFor(nameof(AddFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveInputFileCommand))]
    private bool isDocumentCorrectionComponentBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentCorrectionComponentProgressText))]
    private double documentCorrectionComponentProgress;

    /// <summary>
    /// A preset from TargetSizePresets. OnSelectedTargetSizeChanged and
    /// OnCustomTargetSizeTextChanged keep it consistent with CustomTargetSizeText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TargetSizeConnectionHint))]
    [NotifyPropertyChangedFor(nameof(ShowsTargetSizePicker))]
    private RecipeTargetSizeOptionViewModel? selectedTargetSize;

    /// <summary>
    /// Free text such as "7.5 MB". It is parsed only when no preset is selected, and every change
    /// re-evaluates whether the run can start.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TargetSizeConnectionHint))]
    [NotifyCanExecuteChangedFor(nameof(RunRecipeCommand))]
    private string customTargetSizeText = string.Empty;

    public SmartRecipesPageViewModel(
        ILocalizationService localizationService,
        IFileImportService? fileImportService = null,
        IDialogService? dialogService = null,
        IBatchQueueService? batchQueueService = null,
        IOutputPlanningService? outputPlanningService = null,
        IPdfCompressService? compressService = null,
        IOcrService? ocrService = null,
        ISettingsService? settingsService = null,
        IOcrLanguagePackService? ocrLanguagePackService = null,
        IAppLogger? logger = null,
        IDocumentCorrectionEnginePackageService? documentCorrectionEnginePackageService = null,
        IDocumentCorrectionService? documentCorrectionService = null,
        IFeaturePreviewNoticeCoordinator? featurePreviewNoticeCoordinator = null)
        : base(
            localizationService,
            "Navigation.SmartRecipes",
            "Page.SmartRecipes.Description",
            "Page.SmartRecipes.Empty.Title",
            "Page.SmartRecipes.Empty.Description", [])
    {
        this.localizationService = localizationService;
        // Each optional dependency falls back to a concrete default, so the page works when
        // constructed with only a localization service.
        this.fileImportService = fileImportService ?? new FileImportService();
        this.dialogService = dialogService ?? new WpfDialogService();
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.outputPlanningService = outputPlanningService ?? new OutputPlanningService();
        this.compressService = compressService ?? new PdfCompressService();
        // The logger is resolved first because the default language pack service, the correction
        // package service and the correction service all receive this resolved instance.
        this.logger = logger ?? NullAppLogger.Instance;
        this.ocrLanguagePackService = ocrLanguagePackService ?? new OcrLanguagePackService(null, this.logger);
        // The default OCR service is built on the resolved language pack service, so OCR runs see
        // the same installed packs that the picker lists.
        this.ocrService = ocrService ?? new TesseractOcrService(this.ocrLanguagePackService);
        this.settingsService = settingsService;
        // One engine factory instance is shared by the package validator and the correction
        // service, so validation and processing build engines the same way.
        var onnxEngineFactory = new OnnxUvDocEngineFactory();
        this.documentCorrectionEnginePackageService = documentCorrectionEnginePackageService
            ?? new DocumentCorrectionEnginePackageService(
                validator: new UvDocOnnxPackageValidator(onnxEngineFactory),
                logger: this.logger);
        this.documentCorrectionService = documentCorrectionService
            ?? new DocumentCorrectionService(
                this.documentCorrectionEnginePackageService,
                onnxEngineFactory,
                logger: this.logger);
        this.featurePreviewNoticeCoordinator = featurePreviewNoticeCoordinator;
        // Seeds the state from the service's cached value at once. The asynchronous status check
        // started at the end of the constructor replaces it when it completes.
        correctionEngineState = this.documentCorrectionEnginePackageService.State;
        this.documentCorrectionEnginePackageService.StateChanged += OnDocumentCorrectionEngineStateChanged;
        Recipes = CreateRecipes(localizationService);
        InputFiles = [];
        OcrLanguages = [];
        // Written to the backing field, so OnOutputFolderChanged does not run during construction.
        outputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        TargetSizePresets = [];
        // Also set through the backing field, so OnSelectedRecipeChanged, and with it the preview
        // notice, does not fire at startup. The defaults and presets that hook would apply are run
        // explicitly on the next two lines.
        selectedRecipe = Recipes.FirstOrDefault();
        ApplyRecipeDefaults();
        RefreshTargetSizeOptions();
        WorkflowStatus = localizationService.GetString("SmartRecipes.Status.Ready");
        ResultSummary = localizationService.GetString("SmartRecipes.Result.Empty");
        // Subscribed before the initial load starts, so a pack change raised while loading
        // triggers another reload.
        this.ocrLanguagePackService.LanguagePacksChanged += OnOcrLanguagePacksChanged;
        // Exposed so callers can await the first language load. Failures inside it are logged as
        // warnings and never rethrown, so awaiting it does not throw.
        InitialOcrLanguageLoadTask = InitializeOcrLanguageLoadAsync();
        // Fire-and-forget. Its own catch falls back to the service's cached state, so no exception
        // escapes the constructor.
        _ = RefreshDocumentCorrectionComponentStateAsync();
    }

    public ObservableCollection<SmartRecipeDefinitionViewModel> Recipes { get; }

    public ObservableCollection<SmartRecipeInputFileViewModel> InputFiles { get; }

    public ObservableCollection<OcrLanguagePackViewModel> OcrLanguages { get; }

    public Task InitialOcrLanguageLoadTask { get; }

    public ObservableCollection<RecipeTargetSizeOptionViewModel> TargetSizePresets { get; }

    public bool HasInputFiles => InputFiles.Count > 0;

    /// <summary>
    /// Single gate for adding files, choosing the folder, removing items and importing paths. Any
    /// of the three busy flags locks editing.
    /// </summary>
    public bool IsWorkflowMutable => !IsRunning && !IsOcrLanguageBusy && !IsDocumentCorrectionComponentBusy;

    /// <summary>
    /// Invalid imports stay in the list and count against readiness rather than being dropped.
    /// </summary>
    public int ValidInputCount => InputFiles.Count(file => file.IsValid);

    public int InvalidInputCount => InputFiles.Count - ValidInputCount;

    /// <summary>
    /// Requires a recipe, zero invalid items and a valid count the recipe accepts. For example, one
    /// valid file plus one invalid file fails even when one file alone would be accepted.
    /// </summary>
    public bool InputCountIsValid =>
        SelectedRecipe is not null
        && InvalidInputCount == 0
        && SelectedRecipe.AcceptsInputCount(ValidInputCount);

    public bool IsInputReadyForNextStep => InputCountIsValid;

    /// <summary>
    /// Shown only once files exist, so an empty list shows the add-files hint instead of a contract
    /// error.
    /// </summary>
    public bool HasInputContractWarning => HasInputFiles && !InputCountIsValid;

    /// <summary>
    /// An empty input list yields an empty message here because includeEmptyInput is false.
    /// RunRecipeAsync asks with true, so a run with no files still reports the missing input.
    /// </summary>
    public string InputContractMessage => GetInputContractValidationMessage(includeEmptyInput: false);

    public IReadOnlyList<string> SelectedRecipeSteps =>
        SelectedRecipe?.Steps ?? Array.Empty<string>();

    public string SelectedRecipeName => SelectedRecipe?.Name ?? string.Empty;

    public string SelectedRecipeDescription => SelectedRecipe?.Description ?? string.Empty;

    public string SelectedRecipeFilesNeeded => SelectedRecipe?.FilesNeeded ?? string.Empty;

    public string SelectedRecipeExpectedOutput => SelectedRecipe?.ExpectedOutput ?? string.Empty;

    /// <summary>
    /// Falls back to generic labels when the recipe's texts are blank, so the summary never shows
    /// empty slots.
    /// </summary>
    public string SelectedRecipePathSummary =>
        localizationService.Format(
            "SmartRecipes.Card.PathSummary",
            string.IsNullOrWhiteSpace(SelectedRecipeFilesNeeded)
                ? localizationService.GetString("SmartRecipes.InputFiles.Title")
                : SelectedRecipeFilesNeeded,
            string.IsNullOrWhiteSpace(SelectedRecipeExpectedOutput)
                ? localizationService.GetString("SmartRecipes.OutputLocation.Planned")
                : SelectedRecipeExpectedOutput);

    /// <summary>
    /// Checks requirements in a fixed order and returns the first unmet one, ending with the
    /// create-plan text. For example, with valid files but no output folder on a compression
    /// recipe, it returns the choose-output text.
    /// </summary>
    public string NextStepDescription
    {
        get
        {
            var recipeName = string.IsNullOrWhiteSpace(SelectedRecipeName)
                ? localizationService.GetString("Navigation.SmartRecipes")
                : SelectedRecipeName;

            if (!HasInputFiles)
            {
                return localizationService.Format("SmartRecipes.NextStep.AddFiles", recipeName);
            }

            if (HasInputContractWarning)
            {
                return InputContractMessage;
            }

            // Shown only when a target-size recipe has neither a preset nor parsable custom text.
            if (ShowsTargetSize && !TryResolveTargetSize(out _, out _))
            {
                return TargetSizeNote;
            }

            if (IsCleanScannedRecipe && !IsDocumentCorrectionEngineReady)
            {
                return localizationService.GetString("SmartRecipes.Validation.DocumentCorrectionComponentRequired");
            }

            // OCR readiness applies only to the clean-scanned recipe with OCR enabled. The
            // all-languages entry needs every pack ready, and a specific language needs its own
            // pack installed.
            if (IsCleanScannedRecipe && OcrOption)
            {
                if (SelectedOcrLanguage is null)
                {
                    return localizationService.GetString("Ocr.Validation.SelectLanguage");
                }
                if (SelectedOcrLanguage.IsAllLanguages && !IsAutomaticOcrLanguageSelectionReady)
                {
                    return localizationService.GetString("Ocr.Validation.AutomaticLanguagesMissing");
                }
                if (SelectedOcrLanguage.IsSpecificLanguage && !SelectedOcrLanguage.IsInstalled)
                {
                    return localizationService.GetString("Ocr.Validation.MissingLanguage");
                }
            }

            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                return localizationService.GetString("SmartRecipes.NextStep.ChooseOutput");
            }

            // Describes the output by the recipe's expected-output text when it has one, otherwise
            // by the recipe name.
            var outputKind = string.IsNullOrWhiteSpace(SelectedRecipeExpectedOutput)
                ? recipeName
                : SelectedRecipeExpectedOutput;
            return localizationService.Format("SmartRecipes.NextStep.CreatePlan", outputKind);
        }
    }

    public string PrimaryRecipeActionLabel
    {
        get
        {
            if (HasInputFiles)
            {
                // With files present, a missing folder takes priority over running.
                // PrimaryRecipeActionCommand below uses the same branches, so the label always
                // matches the command.
                return string.IsNullOrWhiteSpace(OutputFolder) ? ChooseOutputFolderLabel : RunLabel;
            }

            return AddFilesLabel;
        }
    }

    /// <summary>
    /// No files gives AddFilesCommand. Files without a folder give ChooseOutputFolderCommand. Files
    /// with a folder give RunRecipeCommand, which may still be disabled by CanRunRecipe.
    /// </summary>
    public System.Windows.Input.ICommand PrimaryRecipeActionCommand =>
        HasInputFiles
            ? (string.IsNullOrWhiteSpace(OutputFolder) ? ChooseOutputFolderCommand : RunRecipeCommand)
            : AddFilesCommand;

    public bool ShowsTargetSize => SelectedRecipe?.ShowsTargetSize ?? false;

    public bool HasTargetSizeOptions => TargetSizePresets.Count > 0;

    /// <summary>
    /// The picker and the context hint never show together: for a target-size recipe, the hint
    /// appears before any file exists and the picker afterwards.
    /// </summary>
    public bool ShowsTargetSizePicker => ShowsTargetSize && HasInputFiles;

    public bool ShowsTargetSizeContextHint => ShowsTargetSize && !HasInputFiles;

    public bool ShowsCleanMetadataOption => SelectedRecipe?.ShowsCleanMetadataOption ?? false;

    public bool ShowsOcrOption => SelectedRecipe?.ShowsOcrOption ?? false;

    public bool ShowsOcrLanguagePicker => IsCleanScannedRecipe && OcrOption;
    /// <summary>
    /// Ready only if the all-languages entry reports at least one pack and none missing, and the
    /// usable candidate codes match its total. For example, a total of 5 with one code containing
    /// '+' leaves 4 candidates and fails.
    /// </summary>
    public bool IsAutomaticOcrLanguageSelectionReady =>
        SelectedOcrLanguage?.IsAllLanguages == true
        && SelectedOcrLanguage.AllLanguagesTotalCount > 0
        && SelectedOcrLanguage.AllLanguagesMissingCount == 0
        && GetAutomaticOcrCandidateLanguageCodes().Count == SelectedOcrLanguage.AllLanguagesTotalCount;

    public bool ShowsCompressOption => SelectedRecipe?.ShowsCompressOption ?? false;

    /// <summary>
    /// The key string alone selects the clean-scanned pipeline. It must match the key in
    /// CreateRecipes and the string checks in RunSelectedRecipeAsync and GetRequestedOutputPaths.
    /// </summary>
    public bool IsCleanScannedRecipe => SelectedRecipe?.Key == "clean-scanned";

    /// <summary>
    /// UpdateAvailable still counts as ready, so a pending update does not block the recipe.
    /// </summary>
    public bool IsDocumentCorrectionEngineReady =>
        CorrectionEngineState is DocumentCorrectionEngineState.Ready or DocumentCorrectionEngineState.UpdateAvailable;

    public bool ShowsDocumentCorrectionGate => IsCleanScannedRecipe && !IsDocumentCorrectionEngineReady;

    public string DocumentCorrectionComponentTitle =>
        localizationService.GetString("SmartRecipes.DocumentCorrectionComponent.Title");

    public string DocumentCorrectionComponentDescription =>
        localizationService.GetString("SmartRecipes.DocumentCorrectionComponent.Description");

    public string DocumentCorrectionComponentPrivacy =>
        localizationService.GetString("SmartRecipes.DocumentCorrectionComponent.Privacy");

    /// <summary>
    /// Repair for broken or failed installs and update when one is available. Every other state
    /// offers a download labelled with the package's expected size in decimal megabytes.
    /// </summary>
    public string DocumentCorrectionComponentActionLabel => CorrectionEngineState switch
    {
        DocumentCorrectionEngineState.RepairRequired or DocumentCorrectionEngineState.Failed
            => localizationService.GetString("DocumentCorrection.Engine.Action.Repair"),
        DocumentCorrectionEngineState.UpdateAvailable
            => localizationService.GetString("DocumentCorrection.Engine.Action.Update"),
        _ => localizationService.Format(
            "DocumentCorrection.Engine.Action.Download",
            FormatMegabytes(documentCorrectionEnginePackageService.Package.ExpectedSize))
    };

    /// <summary>
    /// Ready and UpdateAvailable share one status text. Any state not listed, including
    /// NotInstalled, falls to the not-installed text.
    /// </summary>
    public string DocumentCorrectionComponentStateText => CorrectionEngineState switch
    {
        DocumentCorrectionEngineState.Downloading => localizationService.GetString("DocumentCorrection.Engine.Status.Downloading"),
        DocumentCorrectionEngineState.Verifying => localizationService.GetString("DocumentCorrection.Engine.Status.Verifying"),
        DocumentCorrectionEngineState.Updating => localizationService.GetString("DocumentCorrection.Engine.Status.Updating"),
        DocumentCorrectionEngineState.Removing => localizationService.GetString("DocumentCorrection.Engine.Status.Removing"),
        DocumentCorrectionEngineState.RepairRequired => localizationService.GetString("DocumentCorrection.Engine.Status.RepairRequired"),
        DocumentCorrectionEngineState.Failed => localizationService.GetString("DocumentCorrection.Engine.Status.Failed"),
        DocumentCorrectionEngineState.Ready or DocumentCorrectionEngineState.UpdateAvailable => localizationService.GetString("DocumentCorrection.Engine.Status.Ready"),
        _ => localizationService.GetString("DocumentCorrection.Engine.Status.NotInstalled")
    };

    /// <summary>
    /// While busy, shows the rounded percentage (42.6 becomes 43). Otherwise it shows the state
    /// text.
    /// </summary>
    public string DocumentCorrectionComponentProgressText =>
        IsDocumentCorrectionComponentBusy
            ? localizationService.Format("DocumentCorrection.Engine.ProgressValue", Math.Round(DocumentCorrectionComponentProgress))
            : DocumentCorrectionComponentStateText;

    /// <summary>
    /// Recomputed on every read from the valid inputs, folder and naming pattern. The value may be
    /// a placeholder or status text rather than a real path.
    /// </summary>
    public string PlannedOutputPath => CreatePlannedOutputPath();

    public string PlannedOutputPathDisplay => PathDisplayFormatter.Shorten(PlannedOutputPath);

    public string RecipesListTitle => localizationService.GetString("SmartRecipes.List.Title");

    public string WhatWillHappenTitle => localizationService.GetString("SmartRecipes.WhatWillHappen.Title");

    public string NextStepTitle => localizationService.GetString("SmartRecipes.NextStep.Title");

    public string FilesNeededTitle => localizationService.GetString("SmartRecipes.Card.FilesNeeded");

    public string ExpectedOutputTitle => localizationService.GetString("SmartRecipes.Card.ExpectedOutput");

    public string SelectedGoalBadge => localizationService.GetString("SmartRecipes.Card.SelectedBadge");

    public string InputFilesTitle => localizationService.GetString("SmartRecipes.InputFiles.Title");

    public string OutputLocationTitle => localizationService.GetString("SmartRecipes.OutputLocation.Title");

    public string SafetyNoteTitle => localizationService.GetString("SmartRecipes.Safety.Title");

    public string SafetyNote => localizationService.GetString("SmartRecipes.Safety.Note");

    public string AddFilesLabel => localizationService.GetString("SmartRecipes.Action.AddFiles");

    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");

    public string RemoveFileLabel => localizationService.GetString("Common.Remove");

    public string RunLabel => localizationService.GetString("SmartRecipes.Action.Run");

    public string CancelLabel => localizationService.GetString("Common.Cancel");

    public string EmptyInputFilesText => localizationService.GetString("SmartRecipes.InputFiles.Empty");

    public string OutputFolderPlaceholder => localizationService.GetString("SmartRecipes.OutputLocation.Empty");

    public string OutputFolderDisplay => string.IsNullOrWhiteSpace(OutputFolder)
        ? string.Empty
        : PathDisplayFormatter.Shorten(OutputFolder);

    public string PlannedOutputLabel => localizationService.GetString("SmartRecipes.OutputLocation.Planned");

    public string TargetSizeTitle => localizationService.GetString("SmartRecipes.TargetSize.Title");

    public string TargetSizeNote => localizationService.GetString("SmartRecipes.TargetSize.Note");

    /// <summary>
    /// Empty for recipes without a target size. A waiting hint appears until valid files add up to
    /// a positive size, then either the resolved target label or the target note.
    /// </summary>
    public string TargetSizeConnectionHint
    {
        get
        {
            if (!ShowsTargetSize)
            {
                return string.Empty;
            }

            // Uses the imported sizes of valid files only, so invalid items never count toward the
            // total.
            if (GetValidInputTotalSize() <= 0)
            {
                return localizationService.GetString("SmartRecipes.TargetSize.WaitingForFiles");
            }

            return TryResolveTargetSize(out _, out var label)
                ? localizationService.Format("SmartRecipes.TargetSize.Connection", label)
                : TargetSizeNote;
        }
    }

    public string CleanMetadataLabel => localizationService.GetString("SmartRecipes.Option.CleanMetadata");

    public string OcrLabel => localizationService.GetString("SmartRecipes.Option.Ocr");

    public string OcrLanguageLabel => localizationService.GetString("Ocr.Language.Label");

    public string OcrLanguageHelpText => localizationService.GetString("Ocr.Language.Help");

    /// <summary>
    /// Prefers the item being installed over the current selection, so the text follows the install
    /// even after a reload changes the selection.
    /// </summary>
    public string SelectedOcrLanguageStatusText =>
    (ocrLanguageBeingInstalled ?? SelectedOcrLanguage)?.StatusText
        ?? localizationService.GetString("Ocr.Language.Status.NoneSelected");

    /// <summary>
    /// For the all-languages entry, shows ready and total counts with the remaining download size.
    /// A specific language uses its own help text, and having no item asks the user to choose one.
    /// </summary>
    public string SelectedOcrLanguageDetailText =>
        (ocrLanguageBeingInstalled ?? SelectedOcrLanguage) is { } language
            ? language.IsAllLanguages
                ? localizationService.Format("Ocr.Language.All.Readiness.Detail", language.AllLanguagesReadyCount, language.AllLanguagesTotalCount, language.ExpectedSizeText)
                : language.StatusHelpText
            : localizationService.GetString("Ocr.Validation.SelectLanguage");

    /// <summary>
    /// Specific languages append their download size, for example "Install (12 MB)". The
    /// all-languages entry uses its action text alone.
    /// </summary>
    public string InstallOcrLanguageLabel =>
    SelectedOcrLanguage is null
            ? localizationService.GetString("Ocr.Action.InstallLanguage")
            : SelectedOcrLanguage.IsAllLanguages
                ? SelectedOcrLanguage.InstallActionText
                : $"{SelectedOcrLanguage.InstallActionText} ({SelectedOcrLanguage.ExpectedSizeText})";

    public string CompressLabel => localizationService.GetString("SmartRecipes.Option.Compress");

    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");

    /// <summary>
    /// Refreshes nested view models first so the texts raised below read their new strings.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();

        foreach (var recipe in Recipes)
        {
            recipe.RefreshLocalization();
        }

        foreach (var input in InputFiles)
        {
            input.RefreshLocalization();
        }

        foreach (var language in OcrLanguages)
        {
            language.RefreshLocalization();
        }

        // The generated setters notify only when a value changes, so a language switch must
        // announce every text derived from localized strings explicitly.
        OnPropertyChanged(nameof(SelectedRecipeSteps));
        OnPropertyChanged(nameof(SelectedRecipeName));
        OnPropertyChanged(nameof(SelectedRecipeDescription));
        OnPropertyChanged(nameof(SelectedRecipeFilesNeeded));
        OnPropertyChanged(nameof(SelectedRecipeExpectedOutput));
        OnPropertyChanged(nameof(SelectedRecipePathSummary));
        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
        OnPropertyChanged(nameof(RecipesListTitle));
        OnPropertyChanged(nameof(WhatWillHappenTitle));
        OnPropertyChanged(nameof(NextStepTitle));
        OnPropertyChanged(nameof(FilesNeededTitle));
        OnPropertyChanged(nameof(ExpectedOutputTitle));
        OnPropertyChanged(nameof(SelectedGoalBadge));
        OnPropertyChanged(nameof(InputFilesTitle));
        OnPropertyChanged(nameof(OutputLocationTitle));
        OnPropertyChanged(nameof(SafetyNoteTitle));
        OnPropertyChanged(nameof(SafetyNote));
        OnPropertyChanged(nameof(AddFilesLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(RemoveFileLabel));
        OnPropertyChanged(nameof(RunLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(EmptyInputFilesText));
        OnPropertyChanged(nameof(OutputFolderPlaceholder));
        OnPropertyChanged(nameof(OutputFolderDisplay));
        OnPropertyChanged(nameof(PlannedOutputLabel));
        OnPropertyChanged(nameof(TargetSizeTitle));
        OnPropertyChanged(nameof(TargetSizeNote));
        OnPropertyChanged(nameof(TargetSizeConnectionHint));
        OnPropertyChanged(nameof(HasTargetSizeOptions));
        OnPropertyChanged(nameof(ShowsTargetSizePicker));
        OnPropertyChanged(nameof(ShowsTargetSizeContextHint));
        OnPropertyChanged(nameof(CleanMetadataLabel));
        OnPropertyChanged(nameof(OcrLabel));
        OnPropertyChanged(nameof(OcrLanguageLabel));
        OnPropertyChanged(nameof(OcrLanguageHelpText));
        OnPropertyChanged(nameof(SelectedOcrLanguageStatusText));
        OnPropertyChanged(nameof(SelectedOcrLanguageDetailText));
        OnPropertyChanged(nameof(InstallOcrLanguageLabel));

        OnPropertyChanged(nameof(CompressLabel));
        OnPropertyChanged(nameof(InputContractMessage));
        OnPropertyChanged(nameof(HasInputContractWarning));
        OnPropertyChanged(nameof(IsCleanScannedRecipe));
        OnPropertyChanged(nameof(IsDocumentCorrectionEngineReady));
        OnPropertyChanged(nameof(ShowsDocumentCorrectionGate));
        OnPropertyChanged(nameof(DocumentCorrectionComponentTitle));
        OnPropertyChanged(nameof(DocumentCorrectionComponentDescription));
        OnPropertyChanged(nameof(DocumentCorrectionComponentPrivacy));
        OnPropertyChanged(nameof(DocumentCorrectionComponentActionLabel));
        OnPropertyChanged(nameof(DocumentCorrectionComponentStateText));
        OnPropertyChanged(nameof(DocumentCorrectionComponentProgressText));
        OnPropertyChanged(nameof(ResultTitle));
        NotifyPrimaryActionChanged();
    }

    /// <summary>
    /// Installs, updates or repairs the correction engine, depending on the current state, and
    /// reports progress into DocumentCorrectionComponentProgress.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallDocumentCorrectionComponent))]
    private async Task InstallDocumentCorrectionComponentAsync()
    {
        // Cancels and disposes any earlier operation before starting a new one, so two package
        // operations never share a token.
        componentOperationCancellation?.Cancel();
        componentOperationCancellation?.Dispose();
        componentOperationCancellation = new CancellationTokenSource();
        IsDocumentCorrectionComponentBusy = true;
        DocumentCorrectionComponentProgress = 0;
        try
        {
            // Progress<T> captures the synchronization context it is created on, so callbacks
            // write the property there. Values are clamped, so 105 becomes 100 and -3 becomes 0.
            var progress = new Progress<ProgressInfo>(info =>
            {
                DocumentCorrectionComponentProgress = Math.Clamp(info.PercentComplete, 0, 100);
            });
            // UpdateAvailable runs an update of the current package. RepairRequired or Failed runs
            // a repair. Any other state runs a fresh install.
            var status = CorrectionEngineState == DocumentCorrectionEngineState.UpdateAvailable
                    ? await documentCorrectionEnginePackageService.UpdateAsync(
                        documentCorrectionEnginePackageService.Package,
                        progress,
                        componentOperationCancellation.Token)
                    : CorrectionEngineState is DocumentCorrectionEngineState.RepairRequired or DocumentCorrectionEngineState.Failed
                        ? await documentCorrectionEnginePackageService.RepairAsync(
                            progress,
                            componentOperationCancellation.Token)
                        : await documentCorrectionEnginePackageService.InstallAsync(
                            progress,
                            componentOperationCancellation.Token);
            // The returned state updates readiness, the gate and the run command through the
            // property's notifications. Progress is pinned to 100 only when the status is ready.
            CorrectionEngineState = status.State;
            if (status.IsReady)
            {
                DocumentCorrectionComponentProgress = 100;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation only reports a status. The engine state stays as last set by the
            // service's StateChanged event.
            WorkflowStatus = localizationService.GetString("DocumentCorrection.Engine.Status.Cancelled");
        }
        catch (Exception exception)
        {
            // Resyncs from the service because the failed operation may have left the package in a
            // different state.
            CorrectionEngineState = documentCorrectionEnginePackageService.State;
            WorkflowStatus = localizationService.GetString("DocumentCorrection.Engine.Status.Failed");
            try
            {
                // Logging failures are swallowed so they cannot escape an async command handler.
                await logger.WriteAsync(AppLogLevel.Error, "Document correction component setup failed from Smart Recipes.", exception);
            }
            catch
            {
            }
        }
        finally
        {
            // Clearing busy re-enables install and editing through its attributes. The run command
            // is also refreshed explicitly here.
            IsDocumentCorrectionComponentBusy = false;
            RunRecipeCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(IsDocumentCorrectionComponentBusy))]
    private void CancelDocumentCorrectionComponent() => componentOperationCancellation?.Cancel();

    [RelayCommand(CanExecute = nameof(IsWorkflowMutable))]
    private async Task AddFilesAsync()
    {
        // Multi-select in the picker follows the recipe's AllowsMultipleInputs flag. Picked paths
        // go through the same import path as ImportSharedPathsAsync.
        var paths = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("Import.Dialog.AddFiles.Title"),
            localizationService.GetString("Import.Dialog.PdfFilter"),
            SelectedRecipe?.AllowsMultipleInputs ?? false));
        await ImportPathsAsync(paths);
    }

    [RelayCommand(CanExecute = nameof(IsWorkflowMutable))]
    private async Task ChooseOutputFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(
            localizationService.GetString("SmartRecipes.OutputLocation.DialogTitle")));

        // A cancelled dialog returns an empty value, and the current folder is kept.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        OutputFolder = folder;
        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
    }

    [RelayCommand]
    private void ResetWorkflow()
    {
        // Clears inputs and result texts. It is not gated by IsWorkflowMutable, unlike the other
        // editing commands.
        InputFiles.Clear();
        Progress = 0;
        WorkflowStatus = localizationService.GetString("SmartRecipes.Status.Ready");
        ResultSummary = localizationService.GetString("SmartRecipes.Result.Empty");
        ClearWorkflowResultPresentation();
        RefreshInputState();
    }

    [RelayCommand(CanExecute = nameof(IsWorkflowMutable))]
    private void RemoveInputFile(SmartRecipeInputFileViewModel? file)
    {
        // A null parameter (a binding with no item) is ignored.
        if (file is null)
        {
            return;
        }

        InputFiles.Remove(file);
        RefreshInputState();
        // A still-invalid contract shows its message. If removal made the inputs valid, the ready
        // texts are restored.
        UpdateInputContractFeedback(clearWhenValid: true);
    }

    /// <summary>
    /// Installs the selected language pack, or hands the all-languages entry over to the bulk
    /// installer.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallSelectedOcrLanguage))]
    private async Task InstallSelectedOcrLanguageAsync()
    {
        if (SelectedOcrLanguage is null)
        {
            return;
        }

        // The bulk path manages its own busy state, token and status texts.
        if (SelectedOcrLanguage.IsAllLanguages)
        {
            await InstallAllOcrLanguagesAsync();
            return;
        }

        ocrLanguageOperationCancellation?.Cancel();
        ocrLanguageOperationCancellation?.Dispose();
        ocrLanguageOperationCancellation = new CancellationTokenSource();
        // Code, name and view model are captured before any await because reloads replace the
        // OcrLanguages items and SelectedOcrLanguage with new objects. The finally block must
        // clear IsBusy on this original item.
        var selectedLanguage = SelectedOcrLanguage;
        var languageCode = selectedLanguage.TrainedDataCode;
        var languageDisplayName = selectedLanguage.DisplayName;
        ocrLanguageBeingInstalled = selectedLanguage;
        selectedLanguage.IsBusy = true;
        IsOcrLanguageBusy = true;
        OcrLanguageProgress = 0;
        // Status and detail texts are raised right away so the UI switches to the installing item
        // before the first progress report arrives.
        WorkflowStatus = localizationService.Format("Ocr.Language.Status.InstallingNamed", languageDisplayName);
        OnPropertyChanged(nameof(SelectedOcrLanguageStatusText));
        OnPropertyChanged(nameof(SelectedOcrLanguageDetailText));
        // Every progress update goes through progressGate.Apply. The gate is stopped as soon as
        // InstallAsync returns and again in finally, before the reload and the final 100 percent
        // are written.
        var progressGate = new OperationProgressGate();
        try
        {
            var progress = new Progress<ProgressInfo>(info =>
                progressGate.Apply(() =>
                {
                    // Max keeps the bar from moving backwards. Reports of 40 then 30 leave it at
                    // 40.
                    OcrLanguageProgress = Math.Max(OcrLanguageProgress, info.PercentComplete);
                    WorkflowStatus = localizationService.Format("Ocr.Language.Status.Downloading", languageDisplayName, info.PercentComplete);
                }));
            var installed = await ocrLanguagePackService.InstallAsync(languageCode, progress, ocrLanguageOperationCancellation.Token);
            progressGate.Stop();
            // Reloads the list and reselects the installed code. If the reload fails, the
            // installed pack is applied to the selection instead.
            await RefreshOcrLanguageAfterOperationAsync(installed.TrainedDataCode, installed);
            OcrLanguageProgress = 100;
            WorkflowStatus = localizationService.Format("Ocr.Language.Status.InstalledNamed", languageDisplayName);
        }
        catch (OperationCanceledException)
        {
            WorkflowStatus = localizationService.GetString("Validation.OperationCancelled");
            // After cancellation the list is reloaded so partly installed state shows correctly.
            // The selection stays on the same code.
            await RefreshOcrLanguageAfterOperationAsync(languageCode);
        }
        catch (Exception exception)
        {
            WorkflowStatus = localizationService.Format("Ocr.Language.Status.InstallFailedNamed", languageDisplayName);
            try
            {
                await logger.WriteAsync(
                    AppLogLevel.Error,
                    "OCR language installation failed from Smart Recipes.",
                    exception,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["LanguageCode"] = languageCode });
            }
            catch
            {
            }
            // Logs the failure, including the language code, then reloads to show the pack's real
            // state.
            await RefreshOcrLanguageAfterOperationAsync(languageCode);
        }
        finally
        {
            progressGate.Stop();
            selectedLanguage.IsBusy = false;
            ocrLanguageBeingInstalled = null;
            IsOcrLanguageBusy = false;
            // Disposed and nulled here so a later cancel request cannot reach a finished install.
            ocrLanguageOperationCancellation?.Dispose();
            ocrLanguageOperationCancellation = null;
            OnPropertyChanged(nameof(SelectedOcrLanguageStatusText));
            OnPropertyChanged(nameof(SelectedOcrLanguageDetailText));
            OnPropertyChanged(nameof(InstallOcrLanguageLabel));
            RunRecipeCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Downloads every missing pack through the bulk coordinator and reports per-language progress
    /// and a final count summary.
    /// </summary>
    private async Task InstallAllOcrLanguagesAsync()
    {
        // Guards against direct calls while another install runs or when the selection is not the
        // all-languages entry.
        if (SelectedOcrLanguage?.IsAllLanguages != true || IsOcrLanguageBusy)
        {
            return;
        }

        ocrLanguageOperationCancellation?.Cancel();
        ocrLanguageOperationCancellation?.Dispose();
        ocrLanguageOperationCancellation = new CancellationTokenSource();
        var selectedAll = SelectedOcrLanguage;
        selectedAll.IsBusy = true;
        IsOcrLanguageBusy = true;
        OcrLanguageProgress = 0;
        OnPropertyChanged(nameof(SelectedOcrLanguageStatusText));
        OnPropertyChanged(nameof(SelectedOcrLanguageDetailText));
        try
        {
            // The status shows position in the catalog, the localized language name and the
            // overall rounded percentage. Max keeps the percentage from decreasing between
            // languages.
            var progress = new Progress<OcrBulkLanguageDownloadProgress>(info =>
            {
                OcrLanguageProgress = Math.Max(OcrLanguageProgress, info.PercentComplete);
                WorkflowStatus = localizationService.Format(
                    "Settings.OcrLanguages.All.Status.Progress",
                    info.CatalogIndex, info.CatalogCount, GetLocalizedOcrLanguageName(info.Language), Math.Round(OcrLanguageProgress));
            });
            // Returns a ready count and the codes that failed. Failures of single packs do not
            // throw, so a partial result still reaches the status below.
            var result = await OcrBulkLanguageDownloadCoordinator.InstallMissingAsync(
                ocrLanguagePackService,
                progress,
                ocrLanguageOperationCancellation.Token);
            // Reload before the summary so the all-languages counts and the picker reflect what is
            // now installed.
            await ReloadOcrLanguagesAsync();
            OcrLanguageProgress = 100;
            // With no failures, the complete text uses the ready count. Otherwise the partial text
            // reports ready and failed counts, for example 9 ready and 2 failed.
            WorkflowStatus = result.FailedLanguageCodes.Count == 0
                ? localizationService.Format("Settings.OcrLanguages.All.Status.Complete", result.ReadyCount)
                : localizationService.Format("Settings.OcrLanguages.All.Status.Partial", result.ReadyCount, result.FailedLanguageCodes.Count);
        }
        catch (OperationCanceledException) when (ocrLanguageOperationCancellation.IsCancellationRequested)
        {
            // Reached only when this install's own token was cancelled. Any other cancellation
            // falls to the general failure branch. Skip(1) and Count - 1 leave out the
            // all-languages entry at index 0, so 12 entries with 4 installed packs give 4 of 11.
            await ReloadOcrLanguagesAsync();
            WorkflowStatus = localizationService.Format(
                "Settings.OcrLanguages.All.Status.Cancelled",
                OcrLanguages.Skip(1).Count(language => language.IsInstalled), Math.Max(0, OcrLanguages.Count - 1));
        }
        catch (Exception exception)
        {
            // A failed bulk run still reloads, so the packs installed before the failure show as
            // installed.
            await ReloadOcrLanguagesAsync();
            WorkflowStatus = localizationService.GetString("Settings.OcrLanguages.All.Status.Failed");
            try
            {
                await logger.WriteAsync(AppLogLevel.Error, "Bulk OCR language installation failed from Smart Recipes.", exception);
            }
            catch
            {
            }
        }
        finally
        {
            // The captured entry is cleared even though the reload above replaced the list
            // entries.
            selectedAll.IsBusy = false;
            IsOcrLanguageBusy = false;
            ocrLanguageOperationCancellation?.Dispose();
            ocrLanguageOperationCancellation = null;
            OnPropertyChanged(nameof(SelectedOcrLanguageStatusText));
            OnPropertyChanged(nameof(SelectedOcrLanguageDetailText));
            OnPropertyChanged(nameof(InstallOcrLanguageLabel));
            RunRecipeCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Enabled only during an install. It cancels the shared token used by both install paths.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsOcrLanguageBusy))]
    private void CancelOcrLanguageInstall() => ocrLanguageOperationCancellation?.Cancel();

    /// <summary>
    /// Validates the selection and prerequisites, confirms output counts and replacements, then
    /// runs the recipe while reporting to the batch queue and presenting the outcome.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunRecipe))]
    private async Task RunRecipeAsync()
    {
        // The checks repeat CanRunRecipe's conditions so a command executed without re-querying
        // CanExecute still fails with a visible message.
        if (SelectedRecipe is null)
        {
            ResultSummary = localizationService.GetString("SmartRecipes.Validation.SelectRecipe");
            return;
        }

        if (IsCleanScannedRecipe && !IsDocumentCorrectionEngineReady)
        {
            ResultSummary = localizationService.GetString("SmartRecipes.Validation.DocumentCorrectionComponentRequired");
            WorkflowStatus = ResultSummary;
            return;
        }

        if (IsCleanScannedRecipe && OcrOption && SelectedOcrLanguage is null)
        {
            ResultSummary = localizationService.GetString("Ocr.Validation.SelectLanguage");
            WorkflowStatus = ResultSummary;
            return;
        }

        if (IsCleanScannedRecipe && OcrOption && SelectedOcrLanguage?.IsAllLanguages == true
            && !IsAutomaticOcrLanguageSelectionReady)
        {
            ResultSummary = localizationService.GetString("Ocr.Validation.AutomaticLanguagesMissing");
            WorkflowStatus = ResultSummary;
            return;
        }

        if (IsCleanScannedRecipe && OcrOption && SelectedOcrLanguage?.IsSpecificLanguage == true
            && !SelectedOcrLanguage.IsInstalled)
        {
            ResultSummary = localizationService.GetString("Ocr.Validation.MissingLanguage");
            WorkflowStatus = ResultSummary;
            return;
        }

        // Only valid items are passed on. The contract check below refuses to run if any invalid
        // item remains.
        var validInputs = InputFiles.Where(file => file.IsValid).ToArray();
        // Passing true means an empty list also yields a message, unlike the passive warning shown
        // while editing.
        var inputContractMessage = GetInputContractValidationMessage(includeEmptyInput: true);
        if (!string.IsNullOrWhiteSpace(inputContractMessage))
        {
            ResultSummary = inputContractMessage;
            WorkflowStatus = inputContractMessage;
            return;
        }

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            ResultSummary = localizationService.GetString("SmartRecipes.Validation.SelectOutputFolder");
            return;
        }

        // Captures recipe, inputs, folder, naming pattern, options, OCR language and target size
        // as they are now. The pipeline methods read their settings from this snapshot.
        var execution = CreateExecutionSnapshot(validInputs);
        // The clean-scanned recipe yields an empty list here, so both confirmation guards see zero
        // paths for it.
        var requestedOutputPaths = GetRequestedOutputPaths(validInputs, execution);
        // Passes only the number of outputs. A false result stops the run before any state
        // changes.
        var manyOutputDecision = await new ManyOutputConfirmationGuard(localizationService, dialogService, settingsService).ConfirmIfNeededAsync(requestedOutputPaths.Count);
        if (!manyOutputDecision)
        {
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            WorkflowStatus = localizationService.GetString("SmartRecipes.Status.Cancelled");
            return;
        }

        // The decision also carries the collision behavior that every later output step uses.
        var outputReplacementDecision = await new OutputReplacementGuard(localizationService, dialogService, settingsService).ConfirmIfNeededAsync(requestedOutputPaths);
        if (!outputReplacementDecision.ShouldContinue)
        {
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            WorkflowStatus = localizationService.GetString("SmartRecipes.Status.Cancelled");
            return;
        }
        // The token source is created only after both confirmations, so a declined dialog leaves
        // nothing to dispose.
        runCancellation = new CancellationTokenSource();
        IsRunning = true;
        Progress = 0;
        pendingRunResultSuffix = null;
        pendingRunIsPartial = false;
        // Clears the previous result before the new run's status appears.
        ClearWorkflowResultPresentation();
        WorkflowStatus = localizationService.Format("SmartRecipes.Status.Running", execution.RecipeName);
        // Computed from the snapshot as a fallback path for the summary when the pipeline returns
        // no first path.
        var plannedOutputPath = CreatePlannedOutputPath(
            execution.InputPaths,
            execution.OutputFolder,
            execution.OutputNamingPattern);
        // The queue item counts the valid inputs. Its cancel callback reads runCancellation when
        // it is invoked, so it cancels whatever run is current at that moment.
        var queueItem = batchQueueService.Enqueue(
            execution.RecipeName,
            execution.OutputFolder,
            validInputs.Length);
        batchQueueService.Start(queueItem.Id);
        batchQueueService.RegisterCancellation(queueItem.Id, () => runCancellation?.Cancel());
        // Lock and flag make sure progress callbacks that arrive after completion or failure
        // cannot overwrite the final 100 percent or report to a finished queue item.
        var progressGate = new object();
        var acceptsProgressUpdates = true;

        try
        {
            var createdPaths = await RunSelectedRecipeAsync(execution, info =>
            {
                lock (progressGate)
                {
                    if (!acceptsProgressUpdates)
                    {
                        return;
                    }

                    // Monotonic and capped at 99 while running. Reports of 40, 30 and 100 produce
                    // 40, 40 and 99.
                    Progress = Math.Max(Progress, Math.Min(99, info.PercentComplete));
                    batchQueueService.ReportProgress(queueItem.Id, Progress, WorkflowStatus);
                }
            }, outputReplacementDecision.CollisionBehavior, runCancellation.Token);

            // The flag is cleared under the lock before the final 100 is written, so no late
            // callback can lower it.
            lock (progressGate)
            {
                acceptsProgressUpdates = false;
                Progress = 100;
                batchQueueService.ReportProgress(queueItem.Id, Progress, WorkflowStatus);
            }

            // Zero created paths means compression found nothing worth writing, which shows the
            // no-reduction message. Otherwise the message includes the recipe name, the file count
            // and the first created path.
            var resultSummary = createdPaths.Count == 0
                ? localizationService.GetString("Compress.Result.NoMeaningfulReduction")
                : localizationService.Format(
                    "SmartRecipes.Result.Created",
                    execution.RecipeName,
                    createdPaths.Count,
                    createdPaths.FirstOrDefault() ?? plannedOutputPath);
            // Adds stage messages such as target-size results, detected languages or
            // partial-failure notes.
            if (!string.IsNullOrWhiteSpace(pendingRunResultSuffix))
            {
                resultSummary = $"{resultSummary} {pendingRunResultSuffix}";
            }
            batchQueueService.Complete(queueItem.Id, resultSummary, createdPaths);
            ResultSummary = resultSummary;
            // No output gives a warning, partial stages give Partial, and anything else counts as
            // success. Each result offers a rerun and a reset.
            if (createdPaths.Count == 0)
            {
                ShowWorkflowResult(
                    WorkflowPresentationState.Warning,
                    ResultSummary,
                    primaryCommand: RunRecipeCommand,
                    secondaryCommand: ResetWorkflowCommand);
            }
            else if (pendingRunIsPartial)
            {
                ShowWorkflowResult(
                    WorkflowPresentationState.Partial,
                    ResultSummary,
                    createdPaths,
                    primaryCommand: RunRecipeCommand,
                    secondaryCommand: ResetWorkflowCommand);
            }
            else
            {
                ShowSuccessfulWorkflowResult(
                    ResultSummary,
                    createdPaths,
                    primaryCommand: RunRecipeCommand,
                    secondaryCommand: ResetWorkflowCommand);
            }
            WorkflowStatus = localizationService.GetString("SmartRecipes.Status.Completed");
        }
        catch (OperationCanceledException)
        {
            // Cancellation covers the user's cancel, the queue's cancel callback and a declined
            // rasterization prompt, which the correction stage turns into a cancellation.
            lock (progressGate)
            {
                acceptsProgressUpdates = false;
            }

            batchQueueService.Cancel(queueItem.Id);
            ResultSummary = localizationService.GetString("SmartRecipes.Result.Cancelled");
            ShowWorkflowResult(
                WorkflowPresentationState.Cancelled,
                ResultSummary,
                primaryCommand: RunRecipeCommand,
                secondaryCommand: ResetWorkflowCommand);
            WorkflowStatus = localizationService.GetString("SmartRecipes.Status.Cancelled");
        }
        catch (InvalidOperationException exception)
        {
            lock (progressGate)
            {
                acceptsProgressUpdates = false;
            }

            // The pipeline methods throw InvalidOperationException with a localization key as the
            // message, so the message is looked up before being shown.
            batchQueueService.Fail(queueItem.Id, localizationService.GetString(exception.Message));
            ResultSummary = localizationService.GetString(exception.Message);
            ShowWorkflowResult(
                WorkflowPresentationState.Error,
                ResultSummary,
                primaryCommand: RunRecipeCommand,
                secondaryCommand: ResetWorkflowCommand);
            WorkflowStatus = localizationService.GetString("Convert.Status.Failed");
        }
        catch (Exception exception)
        {
            // Any other exception shows a generic failure message and is logged with the recipe
            // key and input count. Logging errors are swallowed.
            lock (progressGate)
            {
                acceptsProgressUpdates = false;
            }

            ResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
            batchQueueService.Fail(queueItem.Id, ResultSummary);
            ShowWorkflowResult(
                WorkflowPresentationState.Error,
                ResultSummary,
                primaryCommand: RunRecipeCommand,
                secondaryCommand: ResetWorkflowCommand);
            WorkflowStatus = localizationService.GetString("Convert.Status.Failed");
            try
            {
                await logger.WriteAsync(
                    AppLogLevel.Error,
                    "Smart recipe execution failed.",
                    exception,
                    new Dictionary<string, string>
                    {
                        ["RecipeKey"] = execution.RecipeKey,
                        ["InputCount"] = validInputs.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
            }
            catch
            {
            }
        }
        finally
        {
            // Repeated here so every exit path, including ones that skip the handlers above, stops
            // progress updates before the busy flag is cleared.
            lock (progressGate)
            {
                acceptsProgressUpdates = false;
            }

            IsRunning = false;
            // Disposed and nulled so later cancel requests, including the queue callback, do
            // nothing.
            runCancellation?.Dispose();
            runCancellation = null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelRecipe))]
    private void CancelRecipe() => runCancellation?.Cancel();

    /// <summary>
    /// Same path as the UI import, including the mutability guard and duplicate prompt.
    /// </summary>
    public async Task ImportPathsForTestingAsync(IEnumerable<string> paths)
    {
        await ImportPathsAsync(paths);
    }

    /// <summary>
    /// Entry point for paths handed over from elsewhere in the app. It follows the same rules as
    /// picked files.
    /// </summary>
    public Task ImportSharedPathsAsync(IEnumerable<string> paths) => ImportPathsAsync(paths);

    /// <summary>
    /// Imports paths into InputFiles after a duplicate confirmation, then reports counts and any
    /// contract warning.
    /// </summary>
    private async Task ImportPathsAsync(IEnumerable<string> paths)
    {
        // Imports are silently ignored while any operation is busy.
        if (!IsWorkflowMutable)
        {
            return;
        }

        // Blank entries are dropped. If nothing remains, only the summary text changes.
        var candidates = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
        if (candidates.Length == 0)
        {
            ResultSummary = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        // Compares the candidates with the current paths. Declining leaves the list unchanged.
        var duplicateDecision = await new DuplicateImportGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(candidates, InputFiles.Select(file => file.Path));
        if (!duplicateDecision.ShouldContinue)
        {
            ResultSummary = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        // Existing items are passed so the import service can count duplicates against them. The
        // duplicate decision controls whether those duplicates are added.
        var result = await fileImportService.ImportPathsAsync(
            candidates,
            InputFiles.Select(file => file.Item),
            allowDuplicates: duplicateDecision.AllowDuplicates);
        foreach (var item in result.Items)
        {
            InputFiles.Add(new SmartRecipeInputFileViewModel(item, localizationService));
        }

        // For example, 2 valid, 1 invalid and 0 duplicate files produce the imported text with
        // counts (2, 1, 0).
        var importSummary = localizationService.Format(
            "Import.Status.Imported",
            result.ValidCount,
            result.InvalidCount,
            result.DuplicateCount);
        ResultSummary = importSummary;
        WorkflowStatus = ResultSummary;
        RefreshInputState();
        // The contract warning is appended to the import summary so both appear in one message.
        if (HasInputContractWarning)
        {
            ResultSummary = $"{importSummary} {InputContractMessage}";
            WorkflowStatus = ResultSummary;
        }
    }

    private bool CanRunRecipe()
    {
        // The last clause passes for non-scanned recipes, for OCR turned off, for an installed
        // specific language, or for a ready all-languages selection. The all-languages entry
        // itself is not an installed pack.
        return !IsRunning
            && !IsDocumentCorrectionComponentBusy
            && !IsOcrLanguageBusy
            && SelectedRecipe is not null
            && InputCountIsValid
            && !string.IsNullOrWhiteSpace(OutputFolder)
            && (!ShowsTargetSize || TryResolveTargetSize(out _, out _))
            && (!IsCleanScannedRecipe || IsDocumentCorrectionEngineReady)
            && (!IsCleanScannedRecipe || !OcrOption || SelectedOcrLanguage?.IsInstalled == true || IsAutomaticOcrLanguageSelectionReady);
    }

    private bool CanCancelRecipe() => IsRunning;

    /// <summary>
    /// Only offered on the clean-scanned recipe, when idle, and in a state where install, update or
    /// repair applies.
    /// </summary>
    private bool CanInstallDocumentCorrectionComponent() =>
        IsCleanScannedRecipe
        && !IsDocumentCorrectionComponentBusy
        && CorrectionEngineState is DocumentCorrectionEngineState.NotInstalled
            or DocumentCorrectionEngineState.UpdateAvailable
            or DocumentCorrectionEngineState.RepairRequired
            or DocumentCorrectionEngineState.Failed;

    /// <summary>
    /// Requires the language picker to be visible, no install in progress, and an item that reports
    /// it can be installed.
    /// </summary>
    private bool CanInstallSelectedOcrLanguage() =>
        ShowsOcrLanguagePicker
        && !IsOcrLanguageBusy
        && (SelectedOcrLanguage?.CanInstall ?? false);

    /// <summary>
    /// Rebuilds OcrLanguages from the service with the all-languages entry first, then restores a
    /// sensible selection.
    /// </summary>
    private async Task ReloadOcrLanguagesAsync(string? preferredCode = null)
    {
        // Blank codes and the reserved "all" and "auto" codes are removed, because those names are
        // used for the synthetic entry and for automatic mode.
        var validPacks = (await ocrLanguagePackService.GetLanguagePacksAsync())
            .Where(pack => !string.IsNullOrWhiteSpace(pack.TrainedDataCode)
                && !string.Equals(pack.TrainedDataCode, "all", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(pack.TrainedDataCode, "auto", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A null previous selection counts as all-languages, so the first load selects the
        // all-languages entry.
        var wasAllSelected = preferredCode is null
            && SelectedOcrLanguage?.IsAllLanguages != false;
        var preferred = preferredCode ?? SelectedOcrLanguage?.TrainedDataCode;
        OcrLanguages.Clear();
        // Example: two valid packs with one installed gives the all-languages entry counts (1, 2)
        // and the size of the one missing pack.
        OcrLanguages.Add(OcrLanguagePackViewModel.CreateAllLanguages(
            localizationService,
            validPacks.Count(pack => pack.IsInstalled),
            validPacks.Length,
            validPacks.Where(pack => !pack.IsInstalled).Sum(pack => pack.ExpectedSize)));
        foreach (var pack in validPacks)
        {
            OcrLanguages.Add(new OcrLanguagePackViewModel(pack, localizationService));
        }

        // An unknown preferred code also falls back to the all-languages entry at index 0.
        SelectedOcrLanguage = wasAllSelected || string.IsNullOrWhiteSpace(preferred)
            ? OcrLanguages[0]
            : OcrLanguages.FirstOrDefault(language => string.Equals(language.TrainedDataCode, preferred, StringComparison.OrdinalIgnoreCase))
                ?? OcrLanguages[0];
    }

    /// <summary>
    /// Failures are logged as warnings, and OcrLanguages stays empty. The OCR validation texts then
    /// ask the user to select a language.
    /// </summary>
    private async Task InitializeOcrLanguageLoadAsync()
    {
        try
        {
            await ReloadOcrLanguagesAsync();
        }
        catch (Exception exception)
        {
            try
            {
                await logger.WriteAsync(
                    AppLogLevel.Warning,
                    "OCR languages could not be loaded for Smart Recipes.",
                    exception);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reloads after an install attempt. If the reload fails, the pack returned by the install is
    /// still applied to the selection when the codes match.
    /// </summary>
    private async Task RefreshOcrLanguageAfterOperationAsync(
        string preferredCode,
        OcrLanguagePack? fallbackPack = null)
    {
        try
        {
            await ReloadOcrLanguagesAsync(preferredCode);
        }
        catch
        {
            if (fallbackPack is not null
                && string.Equals(SelectedOcrLanguage?.TrainedDataCode, fallbackPack.TrainedDataCode, StringComparison.OrdinalIgnoreCase))
            {
                SelectedOcrLanguage!.UpdatePack(fallbackPack);
            }
        }
    }

    /// <summary>
    /// Handler for the pack service's change event. It reloads the language list on the UI
    /// dispatcher.
    /// </summary>
    private void OnOcrLanguagePacksChanged(object? sender, EventArgs e)
    {
        // Install operations reload the list themselves, so events raised during them are ignored.
        if (IsOcrLanguageBusy)
        {
            return;
        }

        // Without a WPF application, or when already on the dispatcher thread, the refresh runs
        // inline. Otherwise it is posted to the dispatcher.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(Refresh);
            return;
        }

        Refresh();

        void Refresh()
        {
            _ = RefreshOcrLanguagesFromServiceAsync();
        }
    }

    /// <summary>
    /// Background reload whose failures are discarded, leaving the previous list in place.
    /// </summary>
    private async Task RefreshOcrLanguagesFromServiceAsync()
    {
        try
        {
            await ReloadOcrLanguagesAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A failed status query falls back to the service's cached state rather than leaving the
    /// seeded value.
    /// </summary>
    private async Task RefreshDocumentCorrectionComponentStateAsync()
    {
        try
        {
            var status = await documentCorrectionEnginePackageService.GetStatusAsync(CancellationToken.None);
            CorrectionEngineState = status.State;
        }
        catch
        {
            CorrectionEngineState = documentCorrectionEnginePackageService.State;
        }
    }

    /// <summary>
    /// Handler for the package service's StateChanged event. It marshals to the dispatcher when
    /// needed.
    /// </summary>
    private void OnDocumentCorrectionEngineStateChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(Refresh);
            return;
        }

        Refresh();
        void Refresh()
        {
            // The dependent texts and commands are raised explicitly because the generated setter
            // notifies only when the state value actually changes.
            CorrectionEngineState = documentCorrectionEnginePackageService.State;
            OnPropertyChanged(nameof(IsDocumentCorrectionEngineReady));
            OnPropertyChanged(nameof(ShowsDocumentCorrectionGate));
            OnPropertyChanged(nameof(DocumentCorrectionComponentActionLabel));
            OnPropertyChanged(nameof(DocumentCorrectionComponentStateText));
            OnPropertyChanged(nameof(DocumentCorrectionComponentProgressText));
            InstallDocumentCorrectionComponentCommand.NotifyCanExecuteChanged();
            RunRecipeCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Routes the run to the clean-scanned pipeline or to compression, wrapping the queue progress
    /// callback in a stage coordinator.
    /// </summary>
    private async Task<IReadOnlyList<string>> RunSelectedRecipeAsync(
        SmartRecipeExecutionSnapshot execution,
        Action<ProgressInfo> reportProgress,
        OutputCollisionBehavior collisionBehavior,
        CancellationToken cancellationToken)
    {
        // Progress<T> posts each report to the context captured here. RunRecipeAsync's lock and
        // flag filter out reports that arrive late.
        var scaledProgress = new SmartRecipeProgressCoordinator(new Progress<ProgressInfo>(reportProgress));
        var inputPaths = execution.InputPaths;
        if (execution.RecipeKey == "clean-scanned")
        {
            // Only the first input path is used for the clean-scanned recipe.
            return await RunCleanScannedRecipeAsync(inputPaths[0], execution, scaledProgress, collisionBehavior, cancellationToken);
        }

        // Compression recipes run as one stage covering the whole run, at slot 0 of 1.
        return await RunCompressRecipeAsync(inputPaths, execution, scaledProgress.CreateStage(0, 1), cancellationToken, collisionBehavior: collisionBehavior);
    }

    /// <summary>
    /// Compresses the inputs into the output folder and returns the written paths.
    /// outputFolderOverride lets the clean-scanned pipeline write into its temporary folder
    /// instead.
    /// </summary>
    private async Task<IReadOnlyList<string>> RunCompressRecipeAsync(
        IReadOnlyList<string> inputPaths,
        SmartRecipeExecutionSnapshot execution,
        IProgress<ProgressInfo> progress,
        CancellationToken cancellationToken,
        string? outputFolderOverride = null,
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename)
    {
        var outputFolder = string.IsNullOrWhiteSpace(outputFolderOverride)
            ? execution.OutputFolder
            : outputFolderOverride;
        // Sizes are read from disk for files that still exist. This byte total decides the mode,
        // not the sizes recorded at import.
        var sourceTotalBytes = inputPaths.Where(File.Exists)
            .Sum(path => new FileInfo(path).Length);
        // Example: a 5 MB target with 8 MB of inputs selects TargetSize. With 3 MB of inputs it
        // selects Strong for upload-friendly and Safe for the others.
        var targetModeAppliesToRecipe = execution.ShowsTargetSize
            && execution.TargetSizeBytes is { } configuredTarget
            && sourceTotalBytes > configuredTarget;
        var mode = targetModeAppliesToRecipe
            ? PdfCompressionMode.TargetSize
            : execution.RecipeKey == "upload-friendly"
                ? PdfCompressionMode.Strong
                : PdfCompressionMode.Safe;
        // The target byte count is passed only in TargetSize mode. Without a naming pattern from
        // settings, a fixed default name built on {name} is used.
        var result = await compressService.CompressAsync(
            new PdfCompressRequest(
                inputPaths,
                mode,
                mode == PdfCompressionMode.TargetSize ? execution.TargetSizeBytes : null,
                true,
                execution.RemoveMetadata,
                outputFolder,
                string.IsNullOrWhiteSpace(execution.OutputNamingPattern)
                    ? "{name} - Taldetix.pdf"
                    : SettingsOutputNameFormatter.ComposePattern(execution.OutputNamingPattern, string.Empty, ".pdf"),
                collisionBehavior),
            progress,
            cancellationToken);

        // A failure throws its validation key, which RunRecipeAsync shows, or the optional stages
        // in the clean-scanned pipeline catch.
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.ValidationMessageKey ?? "SmartRecipes.Validation.OutputFailed");
        }

        if (execution.ShowsTargetSize)
        {
            // This assignment replaces any earlier suffix instead of appending to it.
            pendingRunResultSuffix = CreateTargetSizeResultSuffix(execution, mode, result);
        }
        return result.OutputPaths;
    }

    /// <summary>
    /// Runs OCR on one file to a searchable PDF over all pages and collects partial-failure and
    /// recognition notes into the pending suffix.
    /// </summary>
    private async Task<IReadOnlyList<string>> RunOcrRecipeAsync(
        string sourcePath,
        SmartRecipeExecutionSnapshot execution,
        IProgress<ProgressInfo> progress,
        CancellationToken cancellationToken,
        string? outputFolderOverride = null,
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename)
    {
        var outputFolder = string.IsNullOrWhiteSpace(outputFolderOverride) ? OutputFolder : outputFolderOverride;
        // A missing language code throws a validation key before the request is sent. Automatic
        // mode passes "auto" with the installed candidate codes.
        var result = await ocrService.RunOcrAsync(
            new OcrRequest(
                [sourcePath],
                execution.OcrLanguageCode ?? throw new InvalidOperationException("Ocr.Validation.MissingLanguage"),
                OcrOutputType.SearchablePdf,
                "1-end",
                outputFolder,
                settingsService is null ? "{name} - Taldetix OCR.pdf" : SettingsOutputNameFormatter.ComposePattern(settingsService.Current.DefaultOutputNamingPattern, " - OCR", ".pdf"),
                collisionBehavior)
            {
                PageHeaderFormat = localizationService.GetString("Ocr.Preview.PageHeader"),
                LanguageSelectionMode = execution.OcrLanguageSelectionMode,
                CandidateLanguageCodes = execution.OcrCandidateLanguageCodes
            },
            progress,
            cancellationToken);
        // Success with no output paths is treated as a failure because the caller reads the first
        // path.
        if (!result.IsSuccess || result.OutputPaths.Count == 0)
        {
            throw new InvalidOperationException(result.ValidationMessageKey ?? "SmartRecipes.Validation.OutputFailed");
        }

        // Page failures still return the output but mark the run partial.
        if (result.HasPageFailures)
        {
            var succeeded = result.PageTexts.Count(page => page.RecognitionSucceeded);
            // Only the first five failed pages are listed. The counts in the summary still include
            // all of them.
            var failures = string.Join(
                "; ",
                result.PageFailures.Take(5).Select(failure => localizationService.Format("Ocr.Preview.PageHeader", failure.SourceDisplayName, failure.PageNumber)));
            var partialSummary = localizationService.Format(
                "Ocr.Result.Partial",
                succeeded,
                result.PageFailures.Count,
                result.OutputPaths.Count,
                result.Elapsed.TotalSeconds)
                + Environment.NewLine
                + failures;
            AppendPendingPartialResultSuffix(partialSummary);
        }

        // Recognition notes are appended with a newline and do not mark the run partial.
        var recognitionSummary = CreateOcrRecognitionResultSuffix(result);
        if (!string.IsNullOrWhiteSpace(recognitionSummary))
        {
            AppendPendingResultSuffix(recognitionSummary);
        }

        return result.OutputPaths;
    }

    /// <summary>
    /// Builds newline-separated notes about detected languages and low-confidence warnings. An
    /// empty string means there is nothing to add.
    /// </summary>
    private string CreateOcrRecognitionResultSuffix(OcrResult result)
    {
        var lines = new List<string>();
        // Codes map to loaded display names, and unknown codes stay as the raw code. Duplicates
        // are removed after mapping, so "eng" and "ENG" collapse to one name.
        var detectedNames = result.DetectedLanguageCodes
            .Select(code => OcrLanguages.FirstOrDefault(language =>
                language.IsSpecificLanguage && language.TrainedDataCode.Equals(code, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? code)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        if (detectedNames.Length > 0)
        {
            lines.Add(localizationService.Format("Ocr.Result.DetectedLanguages", string.Join(", ", detectedNames)));
        }

        // Each quality warning key is matched exactly and adds one line.
        if (result.QualityWarningKeys.Contains("ocr-auto-language-low-confidence", StringComparer.Ordinal))
        {
            lines.Add(localizationService.GetString("Ocr.Result.AutomaticLanguageLowConfidence"));
        }

        if (result.QualityWarningKeys.Contains("ocr-quality-low-confidence", StringComparer.Ordinal))
        {
            lines.Add(localizationService.GetString("Ocr.Result.LowTextConfidence"));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Joins non-empty suffixes with newlines. Blank input changes nothing.
    /// </summary>
    private void AppendPendingResultSuffix(string suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return;
        }

        pendingRunResultSuffix = string.IsNullOrWhiteSpace(pendingRunResultSuffix)
            ? suffix
            : $"{pendingRunResultSuffix}{Environment.NewLine}{suffix}";
    }

    /// <summary>
    /// Joins partial notes with a space and marks the run partial. Blank input changes neither.
    /// </summary>
    private void AppendPendingPartialResultSuffix(string suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return;
        }

        pendingRunResultSuffix = string.IsNullOrWhiteSpace(pendingRunResultSuffix)
            ? suffix
            : $"{pendingRunResultSuffix} {suffix}";
        pendingRunIsPartial = true;
    }

    /// <summary>
    /// Corrects the document into a private temporary folder, applies optional OCR and compression
    /// there, and commits the last good file to the output folder.
    /// </summary>
    private async Task<IReadOnlyList<string>> RunCleanScannedRecipeAsync(
        string inputPath,
        SmartRecipeExecutionSnapshot execution,
        SmartRecipeProgressCoordinator progress,
        OutputCollisionBehavior collisionBehavior,
        CancellationToken cancellationToken)
    {
        // Each run gets its own folder, which the finally block removes whatever the outcome.
        var tempFolder = CreateSmartRecipeTempFolder();
        var workingPath = string.Empty;
        IReadOnlyList<string> outputPaths = Array.Empty<string>();
        // Example: with OCR and compression both chosen there are 3 stages, using slots 0, 1 and
        // 2. With neither chosen, correction gets the whole bar.
        var stageCount = 1 + (execution.UseOcr == true ? 1 : 0) + (execution.UseCompression == true ? 1 : 0);
        var stageIndex = 0;

        try
        {
            // Correction is mandatory. Its failures are not caught here, so they end the run as an
            // error or a cancellation.
            workingPath = await RunDocumentCorrectionRecipeStageAsync(
                inputPath,
                tempFolder,
                progress.CreateStage(stageIndex++, stageCount),
                cancellationToken);

            if (execution.UseOcr)
            {
                try
                {
                    outputPaths = await RunOcrRecipeAsync(
                        workingPath,
                        execution,
                        progress.CreateStage(stageIndex++, stageCount),
                        cancellationToken,
                        outputFolderOverride: tempFolder,
                        collisionBehavior: OutputCollisionBehavior.AutoRename);
                    // The OCR output becomes the input for compression.
                    workingPath = outputPaths[0];
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the whole run ends as cancelled instead of as a
                    // partial result.
                    throw;
                }
                catch (Exception exception)
                {
                    // An OCR failure keeps the corrected file, records a partial note and commits
                    // that file.
                    await LogOptionalCleanScannedStageFailureAsync("OCR", exception);
                    AppendPendingPartialResultSuffix(localizationService.GetString("SmartRecipes.CleanScanned.Partial.OcrFailed"));
                    return await CommitIntermediateOutputAsync(workingPath, execution, collisionBehavior, cancellationToken);
                }
            }

            if (execution.UseCompression)
            {
                try
                {
                    outputPaths = await RunCompressRecipeAsync(
                        [workingPath],
                        execution,
                        progress.CreateStage(stageIndex, stageCount),
                        cancellationToken,
                        tempFolder,
                        OutputCollisionBehavior.AutoRename);
                    // Compression may return no file when nothing was reduced. The current working
                    // file is committed instead.
                    return await CommitIntermediateOutputAsync(outputPaths.Count == 0 ? workingPath : outputPaths[0], execution, collisionBehavior, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // A compression failure commits the last good file (the corrected one, or the
                    // OCR output when OCR succeeded) and marks the run partial.
                    await LogOptionalCleanScannedStageFailureAsync("Compression", exception);
                    AppendPendingPartialResultSuffix(localizationService.GetString("SmartRecipes.CleanScanned.Partial.CompressionFailed"));
                    return await CommitIntermediateOutputAsync(workingPath, execution, collisionBehavior, cancellationToken);
                }
            }

            // Reached when compression was not chosen. It commits the corrected file or the OCR
            // output.
            return await CommitIntermediateOutputAsync(workingPath, execution, collisionBehavior, cancellationToken);
        }
        finally
        {
            TryDeleteTempFolder(tempFolder);
        }
    }

    /// <summary>
    /// Runs document correction into the temporary folder and returns the first output path. It may
    /// ask once to allow rasterizing a PDF with selectable text.
    /// </summary>
    private async Task<string> RunDocumentCorrectionRecipeStageAsync(
        string sourcePath,
        string temporaryOutputFolder,
        IProgress<ProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        // Rechecked here because the engine state can change after the run was validated.
        if (!IsDocumentCorrectionEngineReady)
        {
            throw new InvalidOperationException("SmartRecipes.Validation.DocumentCorrectionComponentRequired");
        }

        // Example: "scan.pdf" becomes "scan-corrected.pdf". AutoRename avoids clashes inside the
        // temporary folder.
        var outputName = Path.GetFileNameWithoutExtension(sourcePath) + "-corrected.pdf";
        var request = new DocumentCorrectionRequest(
            [sourcePath],
            temporaryOutputFolder,
            outputName,
            DocumentCorrectionOutputFormat.Pdf,
            CollisionBehavior: OutputCollisionBehavior.AutoRename);
        var result = await documentCorrectionService.ProcessAsync(request, progress, cancellationToken);
        // Only this specific validation key triggers the prompt. Other validation failures fall
        // through to the checks below.
        if (result.Status == OperationResultStatus.ValidationFailure
            && string.Equals(result.ValidationMessageKey, "DocumentCorrection.Validation.RasterizationConfirmationRequired", StringComparison.Ordinal))
        {
            if (!await dialogService.ConfirmAsync(new ConfirmationRequest(
                    localizationService.GetString("DocumentCorrection.Rasterize.Title"),
                    localizationService.GetString("DocumentCorrection.Rasterize.Message"),
                    localizationService.GetString("DocumentCorrection.Rasterize.Continue"),
                    localizationService.GetString("Common.Cancel")), cancellationToken))
            {
                // Declining is treated like a cancellation, not an error.
                throw new OperationCanceledException(cancellationToken);
            }

            // The same request is retried once with rasterization allowed.
            request = request with { AllowRasterizeSelectableTextPdf = true };
            result = await documentCorrectionService.ProcessAsync(request, progress, cancellationToken);
        }

        if (result.Status == OperationResultStatus.UserCancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        // Failure or an empty output list throws the service's key, or a generic output key.
        if (!result.IsSuccess || result.OutputPaths.Count == 0)
        {
            throw new InvalidOperationException(result.ValidationMessageKey ?? "SmartRecipes.Validation.OutputFailed");
        }

        return result.OutputPaths[0];
    }

    /// <summary>
    /// Logs a failed optional stage with its name. Logging errors are swallowed so they cannot
    /// replace the real outcome.
    /// </summary>
    private async Task LogOptionalCleanScannedStageFailureAsync(string stage, Exception exception)
    {
        try
        {
            await logger.WriteAsync(
                AppLogLevel.Warning,
                "An optional clean-scanned recipe stage failed; the last valid document was preserved.",
                exception,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["Stage"] = stage });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies an intermediate file from the temporary folder to its planned final location and
    /// returns that single path.
    /// </summary>
    private async Task<IReadOnlyList<string>> CommitIntermediateOutputAsync(
        string intermediatePath,
        SmartRecipeExecutionSnapshot execution,
        OutputCollisionBehavior collisionBehavior,
        CancellationToken cancellationToken)
    {
        // Only the file name is taken from the planned path. The plan below then resolves it
        // against the output folder using the run's collision behavior.
        var fileName = Path.GetFileName(
            CreatePlannedOutputPath(
                execution.InputPaths,
                execution.OutputFolder,
                execution.OutputNamingPattern,
                collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed));
        var plan = outputPlanningService.CreatePlan(
            execution.OutputFolder,
            fileName,
            execution.InputPaths,
            collisionBehavior);
        // The file is first copied to a separate temporary path and then moved into place, so the
        // final path receives a complete file.
        var temporaryPath = TemporaryOutputFile.CreatePdfPath("smart-recipe-final");
        using var journal = new OutputCommitJournal();
        try
        {
            // Overwrite is off, so the copy fails if the temporary path already exists. The token
            // is checked again after the copy so a cancellation stops the move.
            await Task.Run(() => File.Copy(intermediatePath, temporaryPath, overwrite: false), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Replacement is allowed only when the user confirmed it. Complete is called only
            // after the move succeeds.
            var finalPath = journal.MoveToFinal(
                temporaryPath,
                plan.FinalPath,
                collisionBehavior == OutputCollisionBehavior.ReplaceExistingConfirmed);
            journal.Complete();
            return [finalPath];
        }
        finally
        {
            // The temporary copy is removed on every path.
            TemporaryOutputFile.DeleteQuietly(temporaryPath);
        }
    }

    /// <summary>
    /// Call after any change to InputFiles. It rebuilds target presets and announces every
    /// input-dependent flag, text and command.
    /// </summary>
    private void RefreshInputState()
    {
        RefreshTargetSizeOptions();
        OnPropertyChanged(nameof(HasInputFiles));
        OnPropertyChanged(nameof(ValidInputCount));
        OnPropertyChanged(nameof(InvalidInputCount));
        OnPropertyChanged(nameof(InputCountIsValid));
        OnPropertyChanged(nameof(IsInputReadyForNextStep));
        OnPropertyChanged(nameof(InputContractMessage));
        OnPropertyChanged(nameof(HasInputContractWarning));
        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
        NotifyPrimaryActionChanged();
        RunRecipeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Checks in order: recipe missing, invalid items, too few valid files, too many valid files.
    /// It returns the first problem, or an empty string.
    /// </summary>
    private string GetInputContractValidationMessage(bool includeEmptyInput)
    {
        if (SelectedRecipe is null)
        {
            return localizationService.GetString("SmartRecipes.Validation.SelectRecipe");
        }

        if (InvalidInputCount > 0)
        {
            return localizationService.Format("SmartRecipes.Validation.InvalidInputs", InvalidInputCount);
        }

        // For example, with a minimum of 1 and no valid files, it returns empty when
        // includeEmptyInput is false, otherwise the select-input text. A minimum of 2 uses the
        // multiple-inputs text instead.
        if (ValidInputCount < SelectedRecipe.MinimumInputCount)
        {
            if (!includeEmptyInput && ValidInputCount == 0)
            {
                return string.Empty;
            }

            return SelectedRecipe.MinimumInputCount <= 1
                ? localizationService.GetString("SmartRecipes.Validation.SelectInput")
                : localizationService.GetString("SmartRecipes.Validation.SelectMultipleInputs");
        }

        // Example: a maximum of 1 with 2 valid files returns the too-many text with 1.
        if (SelectedRecipe.MaximumInputCount is { } maximumInputCount && ValidInputCount > maximumInputCount)
        {
            return localizationService.Format("SmartRecipes.Validation.TooManyInputs", maximumInputCount);
        }

        return string.Empty;
    }

    /// <summary>
    /// Shows any contract problem in both status fields. When valid, it resets them to the ready
    /// texts only if clearWhenValid is true.
    /// </summary>
    private void UpdateInputContractFeedback(bool clearWhenValid)
    {
        var message = GetInputContractValidationMessage(includeEmptyInput: false);
        if (!string.IsNullOrWhiteSpace(message))
        {
            ResultSummary = message;
            WorkflowStatus = message;
            return;
        }

        if (!clearWhenValid)
        {
            return;
        }

        ResultSummary = localizationService.GetString("SmartRecipes.Result.Empty");
        WorkflowStatus = localizationService.GetString("SmartRecipes.Status.Ready");
    }

    /// <summary>
    /// The next-step text and the primary button depend on files, folder and options, so these
    /// three are always raised together.
    /// </summary>
    private void NotifyPrimaryActionChanged()
    {
        OnPropertyChanged(nameof(NextStepDescription));
        OnPropertyChanged(nameof(PrimaryRecipeActionLabel));
        OnPropertyChanged(nameof(PrimaryRecipeActionCommand));
    }

    /// <summary>
    /// Switching recipes resets options, rebuilds presets and refreshes every recipe-dependent
    /// state and command.
    /// </summary>
    partial void OnSelectedRecipeChanged(SmartRecipeDefinitionViewModel? value)
    {
        if (value?.Key == "clean-scanned")
        {
            // Fire-and-forget. The coordinator decides whether the notice is actually shown.
            _ = featurePreviewNoticeCoordinator?.ShowDocumentCorrectionNoticeIfNeededAsync();
        }

        // Every switch clears OCR, compression and the target size, and resets metadata cleaning
        // to the recipe's own flag.
        ApplyRecipeDefaults();
        RefreshTargetSizeOptions();
        OnPropertyChanged(nameof(IsCleanScannedRecipe));
        OnPropertyChanged(nameof(ShowsOcrLanguagePicker));
        OnPropertyChanged(nameof(ShowsDocumentCorrectionGate));
        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
        OnPropertyChanged(nameof(IsInputReadyForNextStep));
        OnPropertyChanged(nameof(InputCountIsValid));
        OnPropertyChanged(nameof(InputContractMessage));
        OnPropertyChanged(nameof(HasInputContractWarning));
        UpdateInputContractFeedback(clearWhenValid: true);
        NotifyPrimaryActionChanged();
        InstallDocumentCorrectionComponentCommand.NotifyCanExecuteChanged();
        RunRecipeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Announces the planned path texts and the primary action, and re-evaluates the run command
    /// after any folder change.
    /// </summary>
    partial void OnOutputFolderChanged(string value)
    {
        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
        NotifyPrimaryActionChanged();
        RunRecipeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds the target-size presets whenever metadata cleaning is toggled.
    /// </summary>
    partial void OnCleanMetadataOptionChanged(bool value)
    {
        RefreshTargetSizeOptions();
    }

    /// <summary>
    /// Turning OCR on shows the language picker and can block the run until a language is ready.
    /// </summary>
    partial void OnOcrOptionChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowsOcrLanguagePicker));
        OnPropertyChanged(nameof(SelectedOcrLanguageStatusText));
        OnPropertyChanged(nameof(SelectedOcrLanguageDetailText));
        RunRecipeCommand.NotifyCanExecuteChanged();
        NotifyPrimaryActionChanged();
    }

    /// <summary>
    /// A new selection changes readiness, the install label and both commands.
    /// </summary>
    partial void OnSelectedOcrLanguageChanged(OcrLanguagePackViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedOcrLanguageStatusText));
        OnPropertyChanged(nameof(SelectedOcrLanguageDetailText));
        OnPropertyChanged(nameof(InstallOcrLanguageLabel));
        OnPropertyChanged(nameof(IsAutomaticOcrLanguageSelectionReady));
        InstallSelectedOcrLanguageCommand.NotifyCanExecuteChanged();
        RunRecipeCommand.NotifyCanExecuteChanged();
        NotifyPrimaryActionChanged();
    }

    partial void OnSelectedTargetSizeChanged(RecipeTargetSizeOptionViewModel? value)
    {
        // Choosing a preset copies its label into the text box. The comparison stops this hook and
        // OnCustomTargetSizeTextChanged from setting each other again.
        if (value is not null
            && !string.Equals(CustomTargetSizeText, value.Label, StringComparison.Ordinal))
        {
            CustomTargetSizeText = value.Label;
        }

        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
        OnPropertyChanged(nameof(TargetSizeConnectionHint));
        OnPropertyChanged(nameof(NextStepDescription));
        RunRecipeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Editing the text away from the preset's label drops the preset, so the typed value is used.
    /// For example, preset "5 MB" changed to "5.5 MB" resolves to 5,767,168 bytes.
    /// </summary>
    partial void OnCustomTargetSizeTextChanged(string value)
    {
        if (SelectedTargetSize is not null
            && !string.Equals(value, SelectedTargetSize.Label, StringComparison.Ordinal))
        {
            // Writing the backing field skips OnSelectedTargetSizeChanged, so the preset label is
            // not copied back over the user's text.
            selectedTargetSize = null;
            OnPropertyChanged(nameof(SelectedTargetSize));
        }

        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
        OnPropertyChanged(nameof(TargetSizeConnectionHint));
        OnPropertyChanged(nameof(NextStepDescription));
        RunRecipeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Also clears the previous result text, so the next recipe starts without stale output.
    /// </summary>
    private void ApplyRecipeDefaults()
    {
        CleanMetadataOption = SelectedRecipe?.ShowsCleanMetadataOption == true;
        OcrOption = false;
        CompressOption = false;
        SelectedTargetSize = null;
        CustomTargetSizeText = string.Empty;
        ResultSummary = localizationService.GetString("SmartRecipes.Result.Empty");
    }

    /// <summary>
    /// Returns the same seven presets from 1 to 100 MB whenever the total is positive, whatever the
    /// total's size. A zero or negative total returns none.
    /// </summary>
    public static IReadOnlyList<RecipeTargetSizeOptionViewModel> CreateTargetSizeOptions(long totalBytes)
    {
        return totalBytes <= 0
            ? Array.Empty<RecipeTargetSizeOptionViewModel>()
            : new[] { 1, 2, 5, 10, 25, 50, 100 }
                .Select(megabytes => new RecipeTargetSizeOptionViewModel(
                    $"{megabytes} MB",
                    megabytes))
                .ToArray();
    }

    /// <summary>
    /// Rebuilds the presets and keeps the previous selection when a preset with the same byte count
    /// still exists.
    /// </summary>
    private void RefreshTargetSizeOptions()
    {
        // The byte count is read before the list is cleared, since clearing can change the
        // selection.
        var currentBytes = SelectedTargetSize?.Bytes;
        IReadOnlyList<RecipeTargetSizeOptionViewModel> options;
        if (!ShowsTargetSize || !HasInputFiles)
        {
            IReadOnlyList<RecipeTargetSizeOptionViewModel> empty = Array.Empty<RecipeTargetSizeOptionViewModel>();
            options = empty;
        }
        else
        {
            options = CreateTargetSizeOptions(GetValidInputTotalSize());
        }
        TargetSizePresets.Clear();
        foreach (var option in options)
        {
            TargetSizePresets.Add(option);
        }

        // If no preset matches, FirstOrDefault sets the selection to null.
        if (currentBytes is not null)
        {
            SelectedTargetSize = TargetSizePresets.FirstOrDefault(option => option.Bytes == currentBytes.Value);
        }

        OnPropertyChanged(nameof(HasTargetSizeOptions));
        OnPropertyChanged(nameof(ShowsTargetSizePicker));
        OnPropertyChanged(nameof(ShowsTargetSizeContextHint));
        OnPropertyChanged(nameof(TargetSizeConnectionHint));
    }

    /// <summary>
    /// Sums the sizes recorded at import for valid items. Files are not read again from disk here.
    /// </summary>
    private long GetValidInputTotalSize()
    {
        return InputFiles
            .Where(file => file.IsValid)
            .Sum(file => file.Item.FileSize);
    }

    /// <summary>
    /// Builds the target-size note for the result. It returns empty when compression reduced the
    /// size and no target note applies.
    /// </summary>
    private string CreateTargetSizeResultSuffix(
        SmartRecipeExecutionSnapshot execution,
        PdfCompressionMode mode,
        PdfCompressResult result)
    {
        // Target mode reports the output size as met or missed. For example, output 4.8 MB against
        // "5 MB" gives the met text.
        if (mode == PdfCompressionMode.TargetSize && execution.TargetSizeLabel is not null)
        {
            var outputSize = FormatFileSize(result.OutputTotalSize);
            return result.AnyTargetMissed
                ? localizationService.Format("SmartRecipes.TargetSize.ResultMissed", outputSize, execution.TargetSizeLabel)
                : localizationService.Format("SmartRecipes.TargetSize.ResultMet", outputSize, execution.TargetSizeLabel);
        }

        // If the inputs were already within the target, the note says so with their total size.
        if (execution.TargetSizeBytes is { } targetBytes && execution.InputTotalBytes <= targetBytes)
        {
            return localizationService.Format("SmartRecipes.TargetSize.AlreadySmall", FormatFileSize(execution.InputTotalBytes));
        }

        // Without a target, the note appears only when nothing was reduced.
        return result.AnySizeReduced
            ? string.Empty
            : localizationService.Format("SmartRecipes.TargetSize.ResultNotReduced", FormatFileSize(result.OutputTotalSize));
    }

    /// <summary>
    /// A selected preset wins. Otherwise the custom text is parsed with the current UI culture.
    /// </summary>
    private bool TryResolveTargetSize(out long bytes, out string label)
    {
        if (SelectedTargetSize is not null)
        {
            bytes = SelectedTargetSize.Bytes;
            label = SelectedTargetSize.Label;
            return true;
        }

        return TryParseTargetSize(CustomTargetSizeText, localizationService.CurrentCulture, out bytes, out label);
    }

    /// <summary>
    /// Parses megabyte text with an optional MB or MiB suffix. Both count as 1,048,576 bytes per
    /// unit.
    /// </summary>
    internal static bool TryParseTargetSize(
        string? targetText,
        global::System.Globalization.CultureInfo culture,
        out long bytes,
        out string label)
    {
        // A null culture throws. Null or blank text simply fails the parse below.
        ArgumentNullException.ThrowIfNull(culture);

        var trimmed = targetText?.Trim() ?? string.Empty;
        // The suffix is matched case-insensitively and trimmed, so "3MiB", "3 mb" and "3" all
        // parse as 3.
        if (trimmed.EndsWith("MiB", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^3].Trim();
        }
        else if (trimmed.EndsWith("MB", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^2].Trim();
        }

        // The number must be finite and greater than 0, and no more than 100000. Thousands
        // separators are allowed, so "1,000" in an English culture means 1000 MB.
        if (!double.TryParse(trimmed, global::System.Globalization.NumberStyles.Number, culture, out var megabytes)
            || !double.IsFinite(megabytes)
            || megabytes <= 0
            || megabytes > 100000)
        {
            bytes = 0;
            label = string.Empty;
            return false;
        }

        // Example: 7.5 becomes 7,864,320 bytes. The 100000 cap keeps the product well inside long
        // range.
        bytes = checked((long)Math.Round(megabytes * 1024 * 1024));
        // The label keeps at most two decimals, so 7.5 gives "7.5 MB" and 3 gives "3 MB".
        label = $"{megabytes.ToString("0.##", culture)} MB";
        // Very small values that round to 0 bytes, such as 0.0000001, fail.
        return bytes > 0;
    }

    /// <summary>
    /// Freezes the current page state into the record the pipeline reads. A missing recipe throws
    /// the select-recipe key.
    /// </summary>
    private SmartRecipeExecutionSnapshot CreateExecutionSnapshot(
        IReadOnlyList<SmartRecipeInputFileViewModel> validInputs)
    {
        var recipe = SelectedRecipe ?? throw new InvalidOperationException("SmartRecipes.Validation.SelectRecipe");
        var targetBytes = 0L;
        var targetLabel = string.Empty;
        // The target fields stay null unless the recipe shows a target size and one resolves.
        var hasTargetSize = recipe.ShowsTargetSize && TryResolveTargetSize(out targetBytes, out targetLabel);

        // The all-languages entry becomes language code "auto" in Automatic mode with the
        // installed candidate codes. A specific language passes its own code with no candidates.
        return new SmartRecipeExecutionSnapshot(
            recipe.Key,
            recipe.Name,
            validInputs.Select(input => input.Path).ToArray(),
            OutputFolder,
            settingsService?.Current.DefaultOutputNamingPattern,
            CleanMetadataOption,
            OcrOption,
            CompressOption,
            SelectedOcrLanguage?.IsAllLanguages == true ? "auto" : SelectedOcrLanguage?.TrainedDataCode,
            SelectedOcrLanguage?.IsAllLanguages == true ? OcrLanguageSelectionMode.Automatic : OcrLanguageSelectionMode.Specific,
            SelectedOcrLanguage?.IsAllLanguages == true ? GetAutomaticOcrCandidateLanguageCodes() : Array.Empty<string>(),
            recipe.ShowsTargetSize,
            hasTargetSize ? targetBytes : null,
            hasTargetSize ? targetLabel : null,
            validInputs.Sum(input => input.Item.FileSize));
    }

    /// <summary>
    /// Collects trimmed codes of installed specific languages, excluding reserved and combined
    /// codes. For example, "eng", "ENG" and "eng+deu" yield just "eng".
    /// </summary>
    private IReadOnlyList<string> GetAutomaticOcrCandidateLanguageCodes()
    {
        return OcrLanguages
            .Where(language => language.IsSpecificLanguage && language.IsInstalled)
            .Select(language => language.TrainedDataCode.Trim())
            .Where(code => !string.IsNullOrWhiteSpace(code)
                && !string.Equals(code, "all", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(code, "auto", StringComparison.OrdinalIgnoreCase)
                && !code.Contains('+', StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
    /// <summary>
    /// Predicts the output paths of a compression run so the many-outputs and replacement guards
    /// can ask before anything is written.
    /// </summary>
    private IReadOnlyList<string> GetRequestedOutputPaths(IReadOnlyList<SmartRecipeInputFileViewModel> validInputs, SmartRecipeExecutionSnapshot execution)
    {
        try
        {
            // The clean-scanned recipe returns no predicted paths.
            if (execution.RecipeKey == "clean-scanned")
            {
                return Array.Empty<string>();
            }

            if (execution.RecipeKey != "clean-scanned")
            {
                var compressInputs = validInputs.Select(input => input.Path).ToArray();
                // Mirrors RunCompressRecipeAsync's mode and naming choice so the predicted names
                // match what compression will write.
                var existingSourceBytes = compressInputs.Where(File.Exists).Sum(path => new FileInfo(path).Length);
                var wouldUseTargetMode = execution.ShowsTargetSize
                    && execution.TargetSizeBytes is { } compressTargetBytes
                    && existingSourceBytes > compressTargetBytes;
                var mode = wouldUseTargetMode
                    ? PdfCompressionMode.TargetSize
                    : execution.RecipeKey == "upload-friendly" ? PdfCompressionMode.Strong : PdfCompressionMode.Safe;
                var pattern = string.IsNullOrWhiteSpace(execution.OutputNamingPattern)
                    ? "{name} - Taldetix.pdf"
                    : SettingsOutputNameFormatter.ComposePattern(execution.OutputNamingPattern, string.Empty, ".pdf");
                var planningService = new OutputPlanningService();
                // Inputs and earlier planned paths are reserved, so two inputs with the same base
                // name get distinct predicted paths.
                var reservedPaths = compressInputs.ToList();
                var plannedPaths = new List<string>();
                // One timestamp is used for every predicted name so they are all formatted alike.
                var compressTimestamp = DateTimeOffset.Now;
                foreach (var inputPath in compressInputs)
                {
                    var outputName = PdfCompressOutputNameFormatter.Format(
                        pattern,
                        Path.GetFileNameWithoutExtension(inputPath),
                        mode,
                        compressTimestamp);
                    // Planned as if replacement were confirmed, giving the path compression would
                    // write over.
                    var plan = planningService.CreatePlan(
                        execution.OutputFolder,
                        outputName,
                        reservedPaths,
                        OutputCollisionBehavior.ReplaceExistingConfirmed);
                    plannedPaths.Add(plan.FinalPath);
                    reservedPaths.Add(plan.FinalPath);
                }

                return plannedPaths;
            }
            return [CreatePlannedOutputPath(execution.InputPaths, execution.OutputFolder, execution.OutputNamingPattern, replaceExisting: true)];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Planning errors of these kinds return no paths, so the guards then have nothing to
            // ask about.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Builds the path shown on the page from the current valid inputs, folder and naming pattern.
    /// </summary>
    private string CreatePlannedOutputPath(bool replaceExisting = false)
    {
        return CreatePlannedOutputPath(
            InputFiles.Where(file => file.IsValid).Select(file => file.Path).ToArray(),
            OutputFolder,
            settingsService?.Current.DefaultOutputNamingPattern,
            replaceExisting);
    }

    /// <summary>
    /// Plans the output path from the first input. Without a pattern it uses CreateSafeCopyPlan,
    /// otherwise the pattern formatted with the first input's base name and the current time.
    /// </summary>
    private string CreatePlannedOutputPath(
        IReadOnlyList<string> validInputPaths,
        string outputFolder,
        string? outputNamingPattern,
        bool replaceExisting = false)
    {
        // Returns display text in place of a path when the folder or the inputs are missing.
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            return OutputFolderPlaceholder;
        }

        if (validInputPaths.Count == 0)
        {
            return localizationService.GetString("SmartRecipes.OutputLocation.WaitingForInput");
        }

        try
        {
            var behavior = replaceExisting ? OutputCollisionBehavior.ReplaceExistingConfirmed : OutputCollisionBehavior.AutoRename;
            var plan = string.IsNullOrWhiteSpace(outputNamingPattern)
                ? outputPlanningService.CreateSafeCopyPlan(validInputPaths[0], outputFolder, behavior)
                : outputPlanningService.CreatePlan(
                    outputFolder,
                    SettingsOutputNameFormatter.FormatPdfName(
                        outputNamingPattern,
                        Path.GetFileNameWithoutExtension(validInputPaths[0]),
                        DateTimeOffset.Now),
                    validInputPaths,
                    behavior);
            return plan.FinalPath;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Planning errors of these kinds show an unavailable text instead of throwing into
            // property getters.
            return localizationService.GetString("SmartRecipes.OutputLocation.Unavailable");
        }
    }

    /// <summary>
    /// Binary units for results: 800 gives "800 B", 1536 gives "1.5 KB", and 5,500,000 gives "5.2
    /// MB".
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

        return $"{kilobytes / 1024d:0.#} MB";
    }

    /// <summary>
    /// Decimal megabytes for the download label: 52,428,800 bytes gives "52.4 MB".
    /// </summary>
    private static string FormatMegabytes(long bytes) => $"{bytes / 1_000_000.0:0.0} MB";

    /// <summary>
    /// A new GUID folder under the app's temp root, formatted without hyphens, so concurrent runs
    /// never share a folder.
    /// </summary>
    private static string CreateSmartRecipeTempFolder()
    {
        var folder = Path.Combine(
            AppStoragePaths.TempRoot,
            "SmartRecipes",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Removal errors are ignored so cleanup cannot replace the run's result or exception.
    /// </summary>
    private static void TryDeleteTempFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Prefers the loaded, localized name of a specific language and falls back to the pack's own
    /// name.
    /// </summary>
    private string GetLocalizedOcrLanguageName(OcrLanguagePack pack) =>
        OcrLanguages.FirstOrDefault(language =>
            language.IsSpecificLanguage && language.TrainedDataCode.Equals(pack.TrainedDataCode, StringComparison.OrdinalIgnoreCase))?.DisplayName
        ?? pack.DisplayName;

    /// <summary>
    /// Defines the three recipes. Their keys are the strings the run logic compares against:
    /// "clean-scanned" selects the correction pipeline, "upload-friendly" selects Strong
    /// compression, and the rest use Safe.
    /// </summary>
    private static ObservableCollection<SmartRecipeDefinitionViewModel> CreateRecipes(ILocalizationService localizationService) =>
        [
            new SmartRecipeDefinitionViewModel(
                "prepare-email",
                "Recipe.PrepareEmail.Name",
                "Recipe.PrepareEmail.Description",
                "Recipe.PrepareEmail.FilesNeeded",
                "Recipe.PrepareEmail.Output",
                ["Recipe.PrepareEmail.Step1", "Recipe.PrepareEmail.Step2", "Recipe.PrepareEmail.Step3"],
                localizationService,
                1,
                null,
                false,
                false,
                true,
                false,
                false),
            new SmartRecipeDefinitionViewModel(
                "upload-friendly",
                "Recipe.UploadFriendly.Name",
                "Recipe.UploadFriendly.Description",
                "Recipe.UploadFriendly.FilesNeeded",
                "Recipe.UploadFriendly.Output",
                ["Recipe.UploadFriendly.Step1", "Recipe.UploadFriendly.Step2", "Recipe.UploadFriendly.Step3"],
                localizationService,
                1,
                1,
                false,
                true,
                false,
                false,
                false),
            new SmartRecipeDefinitionViewModel(
                "clean-scanned",
                "Recipe.CleanScanned.Name",
                "Recipe.CleanScanned.Description",
                "Recipe.CleanScanned.FilesNeeded",
                "Recipe.CleanScanned.Output",
                ["Recipe.CleanScanned.Step1", "Recipe.CleanScanned.Step2", "Recipe.CleanScanned.Step3"],
                localizationService,
                1,
                1,
                true,
                false,
                false,
                true,
                true)
        ];
}
