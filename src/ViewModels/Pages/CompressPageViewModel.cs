/*
 * Drives the PDF compression page. Files arrive through the picker, drops or shared paths, are
 * validated by the import service and listed in Files. The chosen mode, target size, text and
 * metadata flags, folder and naming pattern then become a PdfCompressRequest. A run first asks the
 * guards about many outputs and replacements, then registers a batch-queue item, streams progress
 * into Progress and CompressStatus, and turns the result into summaries and per-file rows.
 * Target-size mode is offered only while at most one file is listed; for exactly one valid file a
 * background analysis, tracked by a generation counter and its own cancellation source, refines
 * the target choices and size estimate. Most text properties are computed on read, so state
 * changes raise their notifications by hand.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Services;
using BraroFen.Models;

namespace BraroFen.ViewModels.Pages;

public sealed partial class CompressPageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    private readonly ILocalizationService localizationService;
    private readonly IFileImportService fileImportService;
    private readonly IDialogService dialogService;
    private readonly IPdfCompressService compressService;
    private readonly IBatchQueueService batchQueueService;
    /// <summary>
    /// Stays null when none is passed; the guards and the output-folder resolver receive it as is.
    /// </summary>
    private readonly ISettingsService? settingsService;
    private readonly ICompressionAnalysisService compressionAnalysisService;
    /// <summary>
    /// Held in a field so ReconcileTargetSizeModeAvailability can remove it from ModeOptions when a
    /// second file arrives and add the same instance back when the list shrinks to one or none.
    /// </summary>
    private readonly CompressionModeOptionViewModel targetSizeModeOption;
    /// <summary>
    /// Exists only while a compression runs: CompressAsync creates it, then disposes and nulls it
    /// in finally, so CancelCompress and the queue's cancel callback do nothing afterwards.
    /// </summary>
    private CancellationTokenSource? compressionCancellation;
    /// <summary>
    /// analysisGeneration rises with every analysis start and every time target-size mode is
    /// withdrawn; together with analysisCancellation it lets a finishing analysis tell whether it
    /// is still the latest.
    /// </summary>
    private CancellationTokenSource? analysisCancellation;
    private long analysisGeneration;
    /// <summary>
    /// Byte count of the target the user had chosen, carried across an analysis run because the run
    /// clears TargetSizeOptions and SelectedTargetSize while it works; cleared whenever target-size
    /// mode is unavailable.
    /// </summary>
    private long? analysisPreferredTargetBytes;
    /// <summary>
    /// Measured total size of the last successful run's outputs; while set, SizeSummary shows it
    /// instead of an estimate, and any change to files or options clears it.
    /// </summary>
    private long? lastOutputTotalSize;
    /// <summary>
    /// Mode captured at the start of a run and cleared in its finally block, so the result is
    /// judged against the mode the run was started with.
    /// </summary>
    private PdfCompressionMode? activeCompressionMode;
    /// <summary>
    /// Analyses for the single valid file; they count as usable only when their number equals the
    /// number of valid files, otherwise estimates use file size and page count alone.
    /// </summary>
    private IReadOnlyList<CompressionAnalysisResult> currentAnalyses = Array.Empty<CompressionAnalysisResult>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TargetSizeAvailabilityHint))]
    private bool isCompressionAnalysisRunning;

    /// <summary>
    /// Toggling this re-evaluates every command that is blocked or enabled by a run, plus
    /// CanEditWorkflow for bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditWorkflow))]
    [NotifyCanExecuteChangedFor(nameof(CompressCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCompressCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddPdfsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearListCommand))]
    private bool isCompressing;

    /// <summary>
    /// OnCompressionModeChanged may force this back to Balanced when target-size mode is
    /// unavailable.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTargetSizeMode))]
    [NotifyPropertyChangedFor(nameof(SelectedModeDescription))]
    [NotifyPropertyChangedFor(nameof(ModeWarning))]
    [NotifyCanExecuteChangedFor(nameof(CompressCommand))]
    private PdfCompressionMode compressionMode = PdfCompressionMode.Balanced;

    /// <summary>
    /// CreateRequest sends this only in target-size mode; in other modes a leftover selection is
    /// ignored.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompressCommand))]
    private CompressionTargetSizeOptionViewModel? selectedTargetSize;

    [ObservableProperty]
    private bool preserveTextWhenPossible = true;

    [ObservableProperty]
    private bool removeMetadata = true;

    /// <summary>
    /// Start value comes from DefaultOutputFolderResolver in the constructor; an empty folder
    /// blocks CompressCommand and is filled on the next import.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompressCommand))]
    private string outputFolder = string.Empty;

    /// <summary>
    /// Passed, together with the source base name, mode and timestamp, to
    /// PdfCompressOutputNameFormatter; a settings default replaces this value in the constructor.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompressCommand))]
    private string namingPattern = "{name} - compressed.pdf";

    /// <summary>
    /// Percent from 0 to 100; during a run the progress callback only lets it grow.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressDisplayText))]
    private double progress;

    [ObservableProperty]
    private string compressStatus;

    [ObservableProperty]
    private string resultSummary;

    /// <summary>
    /// Every service but localization is optional and falls back to a default implementation,
    /// except settingsService, which stays null when omitted.
    /// </summary>
    public CompressPageViewModel(
        ILocalizationService localizationService,
        IFileImportService? fileImportService = null,
        IDialogService? dialogService = null,
        IPdfCompressService? compressService = null,
        IBatchQueueService? batchQueueService = null,
        ISettingsService? settingsService = null,
        ICompressionAnalysisService? compressionAnalysisService = null)
        : base(
            localizationService,
            "Navigation.Compress",
            "Page.Compress.Description",
            "Page.Compress.Empty.Title",
            "Page.Compress.Empty.Description",
            new[] { "Action.AddPdf", "Action.CompressCopy" })
    {
        this.localizationService = localizationService;
        this.fileImportService = fileImportService ?? new FileImportService();
        this.dialogService = dialogService ?? new WpfDialogService();
        this.compressionAnalysisService = compressionAnalysisService ?? new CompressionAnalysisService();
        // The default compress service is handed the same analysis service instance this page uses
        // for its target-size estimates.
        this.compressService = compressService ?? new PdfCompressService(analysisService: this.compressionAnalysisService);
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.settingsService = settingsService;
        Files = new ObservableCollection<ImportedFileViewModel>();
        // Backing fields are written directly here, so no change notifications or command
        // refreshes fire while the object is still being built.
        outputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        if (this.settingsService is not null)
        {
            // The settings default naming pattern, composed for the .pdf extension, replaces the
            // built-in pattern only when a settings service exists.
            namingPattern = SettingsOutputNameFormatter.ComposePattern(
                this.settingsService.Current.DefaultOutputNamingPattern,
                string.Empty,
                ".pdf");
        }

        targetSizeModeOption = new CompressionModeOptionViewModel(
            PdfCompressionMode.TargetSize,
            "Compress.Mode.TargetSize",
            "Compress.Mode.TargetSize.Description",
            localizationService);

        ModeOptions = new ObservableCollection<CompressionModeOptionViewModel>
        {
            new(PdfCompressionMode.SafeOptimize, "Compress.Mode.SafeOptimize", "Compress.Mode.SafeOptimize.Description", localizationService),
            new(PdfCompressionMode.Balanced, "Compress.Mode.Balanced", "Compress.Mode.Balanced.Description", localizationService),
            new(PdfCompressionMode.Strong, "Compress.Mode.Strong", "Compress.Mode.Strong.Description", localizationService),
            targetSizeModeOption
        };
        // Subscribed after ModeOptions exists because the handler adds or removes the target-size
        // option from it.
        Files.CollectionChanged += OnFilesCollectionChanged;

        TargetSizeOptions = new ObservableCollection<CompressionTargetSizeOptionViewModel>();
        // Builds initial target-size choices while Files is still empty; later rebuilds follow
        // each state refresh and each finished analysis.
        RefreshTargetSizeOptions();
        compressStatus = localizationService.GetString("Compress.Status.Ready");
        resultSummary = localizationService.GetString("Compress.Result.Empty");
    }

    public ObservableCollection<ImportedFileViewModel> Files { get; }
    public ObservableCollection<CompressionModeOptionViewModel> ModeOptions { get; }
    public ObservableCollection<CompressionTargetSizeOptionViewModel> TargetSizeOptions { get; }

    public bool HasFiles => Files.Count > 0;
    public bool CanEditWorkflow => !IsCompressing;

    /// <summary>
    /// Needs at least one file and no invalid file: a valid file beside an invalid one gives false,
    /// and an empty list passes All but fails the count.
    /// </summary>
    public bool HasCompressReadyFiles =>
        Files.Count(file => file.IsValid) >= 1 && Files.All(file => file.IsValid);

    public bool IsInputReadyForNextStep => HasCompressReadyFiles;
    public bool HasTargetSizeOptions => TargetSizeOptions.Count > 0;
    /// <summary>
    /// Counts all files, valid or not, so one valid and one invalid file already hide target-size
    /// mode; an empty list counts as available.
    /// </summary>
    public bool IsTargetSizeModeAvailable => Files.Count <= 1;
    /// <summary>
    /// Target-size compression needs availability, ready files and at least one option;
    /// IsTargetSizeControlVisible adds that the mode is selected.
    /// </summary>
    public bool CanUseTargetSizeMode => IsTargetSizeModeAvailable && HasCompressReadyFiles && HasTargetSizeOptions;
    public bool IsTargetSizeControlVisible => IsTargetSizeMode && CanUseTargetSizeMode;
    public bool IsTargetSizeMode => CompressionMode == PdfCompressionMode.TargetSize;

    public string AddPdfsLabel => localizationService.GetString("Action.AddPdfs");
    public string RemoveSelectedLabel => localizationService.GetString("Import.Action.RemoveSelected");
    public string ClearListLabel => localizationService.GetString("Import.Action.ClearList");
    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");
    public string CompressButtonLabel => localizationService.GetString("Compress.Action.Run");
    public string CancelLabel => localizationService.GetString("Common.Cancel");

    public string InputFilesTitle => localizationService.GetString("Compress.InputFiles.Title");
    public string InputFilesDescription => localizationService.GetString("Compress.InputFiles.Description");
    public string EmptyInputFilesText => localizationService.GetString("Compress.InputFiles.Empty");
    public string DropHint => localizationService.GetString("Compress.DropHint");

    public string ImportedNextStepTitle =>
        Files.Any(file => !file.IsValid)
            ? localizationService.GetString("Compress.Imported.NextStep.Attention.Title")
            : localizationService.GetString("Compress.Imported.NextStep.Title");

    public string ImportedNextStepDetail
    {
        get
        {
            if (Files.Any(file => !file.IsValid))
                return localizationService.GetString("Compress.Imported.NextStep.Attention.Detail");

            var validCount = Files.Count(file => file.IsValid);
            return validCount == 1
                ? localizationService.GetString("Compress.Imported.NextStep.Detail.Single")
                : localizationService.Format("Compress.Imported.NextStep.Detail.Multiple", validCount);
        }
    }

    public string ModeTitle => localizationService.GetString("Compress.Mode.Title");
    public string ModeLabel => localizationService.GetString("Compress.Mode.Label");
    public string OptionalSettingsHint => localizationService.GetString("Compress.OptionalSettings.Hint");
    /// <summary>
    /// First throws if CompressionMode has no option in ModeOptions;
    /// ReconcileTargetSizeModeAvailability leaves target-size mode before removing its option, so a
    /// match remains.
    /// </summary>
    public string SelectedModeDescription => ModeOptions.First(option => option.Mode == CompressionMode).Description;
    public string TargetSizeLabel => localizationService.GetString("Compress.TargetSize.Label");
    public string TargetSizeHint => localizationService.GetString("SmartRecipes.TargetSize.Note");
    /// <summary>
    /// Checked in order so the first failing condition names the reason: not in target-size mode,
    /// no ready files, analysis still running, then no options for the file; only when all pass is
    /// the general note shown.
    /// </summary>
    public string TargetSizeAvailabilityHint =>
        !IsTargetSizeMode ? localizationService.GetString("Compress.TargetSize.UnavailableHint")
        : !HasCompressReadyFiles ? localizationService.GetString("Compress.TargetSize.NoReadyFiles")
        : IsCompressionAnalysisRunning ? localizationService.GetString("Compress.TargetSize.Analyzing")
        : !HasTargetSizeOptions ? localizationService.GetString("Compress.TargetSize.FileTooSmall")
        : TargetSizeHint;

    /// <summary>
    /// SafeOptimize and any other mode fall to the default branch; Balanced reuses its description
    /// text instead of a warning.
    /// </summary>
    public string ModeWarning => CompressionMode switch
    {
        PdfCompressionMode.Strong => localizationService.GetString("Compress.Warning.Strong"),
        PdfCompressionMode.TargetSize => localizationService.GetString("Compress.Warning.TargetSize"),
        PdfCompressionMode.Balanced => localizationService.GetString("Compress.Mode.Balanced.Description"),
        _ => localizationService.GetString("Compress.Warning.Safe")
    };

    public string PreserveTextLabel => localizationService.GetString("Compress.Option.PreserveText");
    public string RemoveMetadataLabel => localizationService.GetString("Compress.Option.RemoveMetadata");
    public string SignatureWarning => localizationService.GetString("Compress.Warning.Signatures");
    public string EncryptedWarning => localizationService.GetString("Compress.Warning.Encrypted");

    public string OutputTitle => localizationService.GetString("Compress.Output.Title");
    public string OutputFolderLabel => localizationService.GetString("Merge.Output.Folder");
    public string NamingPatternLabel => localizationService.GetString("Compress.NamingPattern.Label");
    public string NamingPatternHint => localizationService.GetString("Compress.NamingPattern.Hint");

    public string SizeTitle => localizationService.GetString("Compress.Size.Title");
    public string SizeSummary => CreateSizeSummary();

    public string SafetyNoteTitle => localizationService.GetString("SmartRecipes.Safety.Title");
    public string SafetyNote => localizationService.GetString("Compress.Safety.Note");

    public string ProgressTitle => localizationService.GetString("Compress.Progress.Title");
    /// <summary>
    /// Math.Round rounds half to even here, so 42.5 shows as 42% and 43.5 as 44%.
    /// </summary>
    public string ProgressDisplayText => $"{Math.Round(Progress):0}%";

    public string PresetComparisonHint => localizationService.GetString("Compress.Presets.ComparisonHint");

    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");

    /// <summary>
    /// Counts and sums valid files only; invalid rows are left out of both numbers.
    /// </summary>
    public string TotalsText =>
        localizationService.Format(
            "Compress.InputFiles.Totals",
            Files.Count(file => file.IsValid),
            FormatFileSize(Files.Where(file => file.IsValid).Sum(file => file.Item.FileSize)));

    public override void RefreshLocalization()
    {
        // Re-reads localized text: base page texts first, then file rows and mode options, then
        // notifications for every text property, since these are computed on each read rather than
        // stored.
        base.RefreshLocalization();

        foreach (var file in Files)
        {
            file.RefreshLocalization();
        }

        foreach (var option in ModeOptions)
        {
            option.RefreshLocalization();
        }

        // The loop above covers the target-size option only while it is listed; when removed it is
        // refreshed here so its label is current when it is added back.
        if (!ModeOptions.Contains(targetSizeModeOption))
        {
            targetSizeModeOption.RefreshLocalization();
        }

        OnPropertyChanged(nameof(AddPdfsLabel));
        OnPropertyChanged(nameof(RemoveSelectedLabel));
        OnPropertyChanged(nameof(ClearListLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(CompressButtonLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(InputFilesTitle));
        OnPropertyChanged(nameof(InputFilesDescription));
        OnPropertyChanged(nameof(EmptyInputFilesText));
        OnPropertyChanged(nameof(DropHint));
        OnPropertyChanged(nameof(ImportedNextStepTitle));
        OnPropertyChanged(nameof(ImportedNextStepDetail));
        OnPropertyChanged(nameof(ModeTitle));
        OnPropertyChanged(nameof(ModeLabel));
        OnPropertyChanged(nameof(OptionalSettingsHint));
        OnPropertyChanged(nameof(SelectedModeDescription));
        OnPropertyChanged(nameof(TargetSizeLabel));
        OnPropertyChanged(nameof(TargetSizeHint));
        OnPropertyChanged(nameof(TargetSizeAvailabilityHint));
        OnPropertyChanged(nameof(ModeWarning));
        OnPropertyChanged(nameof(PreserveTextLabel));
        OnPropertyChanged(nameof(RemoveMetadataLabel));
        OnPropertyChanged(nameof(SignatureWarning));
        OnPropertyChanged(nameof(EncryptedWarning));
        OnPropertyChanged(nameof(OutputTitle));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(NamingPatternLabel));
        OnPropertyChanged(nameof(NamingPatternHint));
        OnPropertyChanged(nameof(SizeTitle));
        OnPropertyChanged(nameof(SizeSummary));
        OnPropertyChanged(nameof(SafetyNoteTitle));
        OnPropertyChanged(nameof(SafetyNote));
        OnPropertyChanged(nameof(ProgressTitle));
        OnPropertyChanged(nameof(ProgressDisplayText));
        OnPropertyChanged(nameof(PresetComparisonHint));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(TotalsText));
    }

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task AddPdfsAsync()
    {
        // Disabled during a run through CanEditWorkflow; the picked paths, possibly none, go
        // through the same import path as drops.
        var paths = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("Import.Dialog.AddFiles.Title"),
            localizationService.GetString("Import.Dialog.PdfFilter"),
            AllowMultiple: true));

        await ImportPathsAsync(paths);
    }

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task ChooseOutputFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(
            localizationService.GetString("Compress.Output.FolderDialogTitle")));

        // A cancelled picker gives null or blank, which leaves the current folder unchanged.
        if (string.IsNullOrWhiteSpace(folder))
            return;

        OutputFolder = folder;
        RefreshCompressState();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelected()
    {
        // Any measured output size belonged to the previous file set.
        ClearMeasuredOutputSize();
        // ToArray takes a snapshot first, since removing from Files while enumerating a query over
        // it would fail.
        foreach (var file in Files.Where(file => file.IsSelected).ToArray())
            Files.Remove(file);

        CompressStatus = localizationService.GetString("Import.Status.RemovedSelected");
        RefreshCompressState();
        // Analysis restarts because the removal can leave exactly one valid file, or none.
        StartCompressionAnalysis();
    }

    [RelayCommand(CanExecute = nameof(CanClearList))]
    private void ClearList()
    {
        // Clear raises a Reset collection event, which re-checks target-size availability through
        // OnFilesCollectionChanged.
        Files.Clear();
        // Reset directly rather than through ClearMeasuredOutputSize; RefreshCompressState below
        // raises SizeSummary anyway.
        lastOutputTotalSize = null;
        CompressStatus = localizationService.GetString("Import.Status.Cleared");
        ResultSummary = localizationService.GetString("Compress.Result.Empty");
        ClearWorkflowResultPresentation();
        RefreshCompressState();
        StartCompressionAnalysis();
    }

    [RelayCommand(CanExecute = nameof(CanCompress))]
    private async Task CompressAsync()
    {
        // One timestamp feeds both the planned paths shown to the guards and the request, so names
        // that include a time match between confirmation and the real run.
        var operationTimestamp = DateTimeOffset.Now;
        var requestedOutputPaths = GetRequestedOutputPaths(operationTimestamp);
        // Declining either confirmation returns before any queue item or cancellation source
        // exists, so nothing needs undoing.
        if (!await new ManyOutputConfirmationGuard(localizationService, dialogService, settingsService)
                .ConfirmIfNeededAsync(requestedOutputPaths.Count))
        {
            CompressStatus = localizationService.GetString("Compress.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        // Besides continue or stop, the decision carries the collision behavior the request will
        // use.
        var replacementDecision = await new OutputReplacementGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(requestedOutputPaths);
        if (!replacementDecision.ShouldContinue)
        {
            CompressStatus = localizationService.GetString("Compress.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        // Files.Count equals the valid count here because CanCompress requires every listed file
        // to be valid.
        var queueItem = batchQueueService.Enqueue(
            localizationService.GetString("Compress.Queue.Title"),
            OutputFolder,
            Files.Count);
        batchQueueService.Start(queueItem.Id);
        compressionCancellation = new CancellationTokenSource();
        // The callback reads the field at cancel time, so after finally nulls it a late cancel
        // from the queue has no effect.
        batchQueueService.RegisterCancellation(queueItem.Id, () => compressionCancellation?.Cancel());
        IsCompressing = true;
        // Captured before the service call so the result is read against this mode.
        activeCompressionMode = CompressionMode;
        Progress = 0;
        lastOutputTotalSize = null;
        CompressStatus = localizationService.GetString("Compress.Status.Validating");
        ResultSummary = localizationService.GetString("Compress.Result.Empty");
        ClearWorkflowResultPresentation();
        var progressGate = new OperationProgressGate();
        // Progress<T> posts each report to the context it was created on, the UI context when this
        // command runs there, and every report also passes through the gate.
        var progress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
        {
            // Math.Max keeps the bar from moving back: reports of 40 then 35 leave it at 40.
            Progress = Math.Max(Progress, info.PercentComplete);
            // The status follows the raw report, not the kept maximum: 5 gives Validating, 12
            // Analyzing, 50 Running, and 90 or more Saving.
            var status = info.PercentComplete switch
            {
                < 8 => localizationService.GetString("Compress.Status.Validating"),
                < 18 => localizationService.GetString("Compress.Status.Analyzing"),
                < 90 => localizationService.GetString("Compress.Status.Running"),
                _ => localizationService.GetString("Compress.Status.Saving")
            };
            CompressStatus = status;
            // The queue receives the service's own message when it sends one, otherwise the same
            // status text.
            batchQueueService.ReportProgress(
                queueItem.Id,
                Progress,
                string.IsNullOrWhiteSpace(info.Message) ? status : info.Message,
                info.IsIndeterminate);
        }));

        try
        {
            var result = await compressService.CompressAsync(
                CreateRequest(replacementDecision.CollisionBehavior, operationTimestamp),
                progress,
                compressionCancellation.Token);
            // The gate is stopped before the result is applied, and again in finally, which also
            // covers a service call that throws.
            progressGate.Stop();
            ApplyCompressResult(result, queueItem.Id);
        }
        finally
        {
            progressGate.Stop();
            // IsCompressing going false re-enables the editing commands through its attributes;
            // RefreshCompressState then re-evaluates the remaining state.
            IsCompressing = false;
            activeCompressionMode = null;
            compressionCancellation?.Dispose();
            compressionCancellation = null;
            RefreshCompressState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelCompress))]
    private void CancelCompress()
    {
        // Only requests cancellation; the run then finishes through CompressAsync's own result
        // handling and finally block.
        compressionCancellation?.Cancel();
    }

    public async Task ImportDroppedPathsAsync(IEnumerable<string> paths)
    {
        // Drop, share and test entry points all go through ImportPathsAsync and so share its
        // checks.
        await ImportPathsAsync(paths);
    }

    public Task ImportSharedPathsAsync(IEnumerable<string> paths)
    {
        return ImportPathsAsync(paths);
    }

    public async Task ImportPathsForTestingAsync(IEnumerable<string> paths)
    {
        await ImportPathsAsync(paths);
    }

    private async Task ImportPathsAsync(IEnumerable<string> paths)
    {
        // Imports are ignored during a run, so the file list never changes under a compression.
        if (IsCompressing)
            return;

        ClearMeasuredOutputSize();
        // Blank entries are dropped; if nothing remains only the status changes.
        var pathArray = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        if (pathArray.Length == 0)
        {
            CompressStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        // The guard compares the new paths with those already listed; a refusal leaves the list
        // untouched, and its answer decides whether duplicates may be added.
        var duplicateDecision = await new DuplicateImportGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(pathArray, Files.Select(file => file.Path));
        if (!duplicateDecision.ShouldContinue)
        {
            CompressStatus = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        CompressStatus = localizationService.Format("Import.Status.Validating", pathArray.Length);
        // Existing items go along with the new paths, and the result reports valid, invalid and
        // duplicate counts for the status line.
        var result = await fileImportService.ImportPathsAsync(
            pathArray,
            Files.Select(file => file.Item),
            allowDuplicates: duplicateDecision.AllowDuplicates);

        foreach (var item in result.Items)
        {
            var viewModel = new ImportedFileViewModel(item, localizationService);
            // RemoveSelectedCommand depends on every row's IsSelected, so each new row refreshes
            // it when its selection changes.
            viewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ImportedFileViewModel.IsSelected))
                    RemoveSelectedCommand.NotifyCanExecuteChanged();
            };
            // Each Add raises CollectionChanged, so importing two files into an empty list offers
            // target-size mode after the first add and withdraws it after the second.
            Files.Add(viewModel);
        }

        // Only an empty folder is filled, from settings and the first valid file's path; a folder
        // already set is kept.
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            var firstValidPath = Files.FirstOrDefault(file => file.IsValid)?.Path;
            OutputFolder = DefaultOutputFolderResolver.ResolveForImport(settingsService, firstValidPath);
        }

        CompressStatus = localizationService.Format(
            "Import.Status.Imported",
            result.ValidCount,
            result.InvalidCount,
            result.DuplicateCount);
        lastOutputTotalSize = null;
        RefreshCompressState();
        // Awaited here, unlike the other callers, so the import task completes only after this
        // analysis call returns.
        await RefreshCompressionAnalysisAsync();
    }

    /// <summary>
    /// Builds the service request from valid files only; the target byte count is sent only in
    /// target-size mode.
    /// </summary>
    private PdfCompressRequest CreateRequest(
        OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename,
        DateTimeOffset? operationTimestamp = null)
        => new(
            Files.Where(file => file.IsValid).Select(file => file.Path).ToArray(),
            CompressionMode,
            IsTargetSizeMode ? SelectedTargetSize?.Bytes : null,
            PreserveTextWhenPossible,
            RemoveMetadata,
            OutputFolder,
            NamingPattern,
            CollisionBehavior: collisionBehavior,
            OperationTimestamp: operationTimestamp);

    private IReadOnlyList<string> GetRequestedOutputPaths(DateTimeOffset timestamp)
    {
        // Plans each valid file's output path as the run would name it, so the many-output and
        // replacement guards see the real targets.
        try
        {
            var planner = new OutputPlanningService();
            // Reserved paths start with the inputs and grow with each planned path, so every plan
            // is made knowing which paths are taken, including earlier outputs of the same batch.
            var reservedPaths = Files.Where(file => file.IsValid).Select(file => file.Path).ToList();
            var requestedPaths = new List<string>();
            foreach (var file in Files.Where(file => file.IsValid))
            {
                var name = BraroFen.Models.PdfCompressOutputNameFormatter.Format(
                    NamingPattern,
                    Path.GetFileNameWithoutExtension(file.Path),
                    CompressionMode,
                    timestamp);
                // ReplaceExistingConfirmed is used because the request's own collision behavior
                // comes from the replacement guard, which runs after this planning.
                var plan = planner.CreatePlan(
                    OutputFolder,
                    name,
                    reservedPaths,
                    OutputCollisionBehavior.ReplaceExistingConfirmed);
                requestedPaths.Add(plan.FinalPath);
                reservedPaths.Add(plan.FinalPath);
            }

            return requestedPaths;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Path and access errors yield an empty list, so the guards are asked with no planned
            // outputs instead of the command failing.
            return Array.Empty<string>();
        }
    }

    private bool CanCompress()
    {
        // Same readiness as HasCompressReadyFiles plus a folder and a pattern; in target-size mode
        // it also needs at most one file, options for it and a selection.
        return !IsCompressing
            && Files.Count(file => file.IsValid) >= 1
            && Files.All(file => file.IsValid)
            && !string.IsNullOrWhiteSpace(OutputFolder)
            && !string.IsNullOrWhiteSpace(NamingPattern)
            && (!IsTargetSizeMode
                || (CanUseTargetSizeMode && SelectedTargetSize is not null));
    }

    private bool CanCancelCompress()
    {
        return IsCompressing;
    }

    private bool CanRemoveSelected()
    {
        return !IsCompressing && Files.Any(file => file.IsSelected);
    }

    private bool CanClearList()
    {
        return !IsCompressing && Files.Count > 0;
    }

    private void ClearMeasuredOutputSize()
    {
        // Raises SizeSummary only when a measured size was actually dropped, so repeated calls
        // cost no notifications.
        if (!lastOutputTotalSize.HasValue)
            return;

        lastOutputTotalSize = null;
        OnPropertyChanged(nameof(SizeSummary));
    }

    private void ApplyCompressResult(PdfCompressResult result, Guid queueItemId)
    {
        // Maps the service result onto status, summary, the workflow result panel and the queue
        // item; each branch ends the queue item with Complete, Cancel or Fail.
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                // Falls back to the current mode if no run mode was captured.
                var requestedMode = activeCompressionMode ?? CompressionMode;
                Progress = 100;
                // With no outputs written no measured size is kept, and SizeSummary returns to the
                // estimate.
                lastOutputTotalSize = result.OutputFileCount > 0 ? result.CreatedOutputTotalSize : null;
                CompressStatus = localizationService.GetString("Compress.Status.Completed");
                // A missed target in target-size mode wins; otherwise no meaningful reduction with
                // zero outputs gives a plain message; otherwise the reduced or not-reduced text
                // with output count, original and effective sizes and elapsed seconds.
                ResultSummary = result.AnyTargetMissed && requestedMode == PdfCompressionMode.TargetSize
                    ? localizationService.Format(
                        "Compress.Result.SuccessTargetMissed",
                        result.OutputFileCount,
                        FormatFileSize(result.OriginalTotalSize),
                        FormatFileSize(result.EffectiveTotalSize),
                        result.Elapsed.TotalSeconds)
                    : result.AnyNoMeaningfulReduction && result.OutputFileCount == 0
                        ? localizationService.GetString("Compress.Result.NoMeaningfulReduction")
                        : localizationService.Format(
                            result.AnyTargetMissed && requestedMode == PdfCompressionMode.TargetSize
                                ? "Compress.Result.SuccessTargetMissed"
                                : result.AnySizeReduced
                                    ? "Compress.Result.SuccessReduced"
                                    : "Compress.Result.SuccessNotReduced",
                            result.OutputFileCount,
                            FormatFileSize(result.OriginalTotalSize),
                            FormatFileSize(result.EffectiveTotalSize),
                            result.Elapsed.TotalSeconds);
                // Percent saved, guarded against a zero original and clamped at zero: 2,000,000 to
                // 1,500,000 bytes gives 25, and a larger output gives 0 rather than a negative
                // value.
                var reduction = result.OriginalTotalSize <= 0
                    ? 0
                    : Math.Max(0, (int)Math.Round((result.OriginalTotalSize - result.EffectiveTotalSize) * 100d / result.OriginalTotalSize));
                var appliedModes = result.Files.Select(file => file.AppliedMode).Distinct().ToArray();
                // When every file used one applied mode its label is shown, so two files both run
                // as Strong show Strong; mixed modes, or no files, show the requested mode.
                var modeLabel = appliedModes.Length == 1
                    ? ModeOptions.First(option => option.Mode == appliedModes[0]).Label
                    : ModeOptions.First(option => option.Mode == requestedMode).Label;
                var sizeDetail = localizationService.Format(
                    "Compress.Result.SizeDetail",
                    FormatFileSize(result.OriginalTotalSize),
                    FormatFileSize(result.EffectiveTotalSize),
                    reduction,
                    modeLabel);
                // The size line is attached only when at least one output exists.
                var successDetail = result.OutputFileCount > 0 ? sizeDetail : null;
                ShowWorkflowResult(
                    result.AnyNoMeaningfulReduction && result.OutputFileCount == 0 || result.AnyTargetMissed && requestedMode == PdfCompressionMode.TargetSize
                        ? WorkflowPresentationState.Warning
                        : WorkflowPresentationState.Success,
                    ResultSummary,
                    result.OutputPaths,
                    successDetail,
                    primaryCommand: CompressCommand,
                    secondaryCommand: ClearListCommand);
                // Rows are rebuilt from result.Files, capped at 25, each marked Warning for no
                // meaningful reduction, skipped-larger or target-no-gain outcomes.
                WorkflowResult.Items.Clear();
                const int maxDisplayedOutcomeEntries = 25;
                foreach (var file in result.Files.Take(maxDisplayedOutcomeEntries))
                {
                    var state = file.Outcome is PdfCompressionOutcome.NoMeaningfulReduction or PdfCompressionOutcome.SkippedLarger or PdfCompressionOutcome.TargetNoGain
                        ? WorkflowPresentationState.Warning
                        : WorkflowPresentationState.Success;
                    var summary = localizationService.GetString(file.SummaryKey);
                    // Sizes are appended only for files that produced an output, giving the
                    // summary text followed by, e.g., 2 MB → 1.4 MB.
                    if (file.OutputPath is not null)
                        summary = $"{summary} {FormatFileSize(file.OriginalSize)} → {FormatFileSize(file.OutputSize)}";
                    WorkflowResult.Items.Add(new WorkflowResultItemPresentation(Path.GetFileName(file.SourcePath), summary, state));
                }

                WorkflowResult.RefreshItemsState();
                batchQueueService.Complete(queueItemId, ResultSummary, result.OutputPaths);
                break;
            case OperationResultStatus.UserCancelled:
                CompressStatus = localizationService.GetString("Compress.Status.Cancelled");
                ResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(WorkflowPresentationState.Cancelled, ResultSummary, primaryCommand: CompressCommand, secondaryCommand: ClearListCommand);
                batchQueueService.Cancel(queueItemId);
                break;
            case OperationResultStatus.ValidationFailure:
                CompressStatus = localizationService.GetString("Compress.Status.Failed");
                // Without a specific validation key a generic message is shown.
                ResultSummary = localizationService.GetString(result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: CompressCommand, secondaryCommand: ClearListCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
            default:
                CompressStatus = localizationService.GetString("Compress.Status.Failed");
                var failure = localizationService.GetString(result.FailureReasonKey ?? "Validation.OperationFailedNoOriginalsChanged");
                // A diagnostic log entry id, when present, is appended after the localized failure
                // text.
                ResultSummary = string.IsNullOrWhiteSpace(result.DiagnosticLogEntryId)
                    ? failure
                    : failure + " " + localizationService.Format("Error.Details.LogEntry", result.DiagnosticLogEntryId);
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: CompressCommand, secondaryCommand: ClearListCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
        }
    }

    private void RefreshCompressState()
    {
        // Reconciling comes first because it may drop the target-size option and reset the mode;
        // then options are rebuilt and every derived property and command re-evaluated.
        ReconcileTargetSizeModeAvailability();
        RefreshTargetSizeOptions();
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(HasCompressReadyFiles));
        OnPropertyChanged(nameof(IsInputReadyForNextStep));
        OnPropertyChanged(nameof(IsTargetSizeModeAvailable));
        OnPropertyChanged(nameof(HasTargetSizeOptions));
        OnPropertyChanged(nameof(CanUseTargetSizeMode));
        OnPropertyChanged(nameof(IsTargetSizeControlVisible));
        OnPropertyChanged(nameof(ImportedNextStepTitle));
        OnPropertyChanged(nameof(ImportedNextStepDetail));
        OnPropertyChanged(nameof(TotalsText));
        OnPropertyChanged(nameof(SizeSummary));
        CompressCommand.NotifyCanExecuteChanged();
        CancelCompressCommand.NotifyCanExecuteChanged();
        RemoveSelectedCommand.NotifyCanExecuteChanged();
        ClearListCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Fire-and-forget wrapper for synchronous callers; the returned task is discarded.
    /// </summary>
    private void StartCompressionAnalysis() => _ = RefreshCompressionAnalysisAsync();

    private async Task RefreshCompressionAnalysisAsync()
    {
        // Each call supersedes earlier ones: it takes a new generation and cancels and disposes
        // the old source, and its results count only if both still match when it ends.
        var generation = Interlocked.Increment(ref analysisGeneration);
        analysisCancellation?.Cancel();
        analysisCancellation?.Dispose();
        analysisCancellation = null;
        currentAnalyses = Array.Empty<CompressionAnalysisResult>();

        var paths = Files.Where(file => file.IsValid).Select(file => file.Path).ToArray();
        // Analysis runs only for exactly one valid file while target-size mode is available;
        // otherwise options are rebuilt without analysis and the running flag cleared.
        if (!IsTargetSizeModeAvailable || paths.Length != 1)
        {
            IsCompressionAnalysisRunning = false;
            RefreshTargetSizeOptions();
            return;
        }

        var cancellation = new CancellationTokenSource();
        analysisCancellation = cancellation;
        // The preference survives back-to-back restarts: with 2 MB picked and RemoveMetadata
        // toggled twice, the second run finds SelectedTargetSize already null and keeps 2 MB from
        // the first.
        analysisPreferredTargetBytes = SelectedTargetSize?.Bytes ?? analysisPreferredTargetBytes;
        var preferredTargetBytes = analysisPreferredTargetBytes;
        IsCompressionAnalysisRunning = true;
        // Clearing options and selection keeps target-size compression disabled until the run's
        // fresh options exist.
        TargetSizeOptions.Clear();
        SelectedTargetSize = null;
        OnPropertyChanged(nameof(HasTargetSizeOptions));
        OnPropertyChanged(nameof(CanUseTargetSizeMode));
        OnPropertyChanged(nameof(IsTargetSizeControlVisible));

        try
        {
            var analyses = await Task.WhenAll(paths.Select(path => compressionAnalysisService.AnalyzeAsync(
                new CompressionAnalysisRequest(path, PreserveTextWhenPossible, RemoveMetadata),
                cancellation.Token)));
            // A superseded run throws its results away here.
            if (!IsCurrentAnalysis(generation, cancellation)) return;
            currentAnalyses = analyses;
        }
        catch (OperationCanceledException)
        {
            // When a newer run or the withdrawal of target-size mode cancelled this one, the
            // finally check fails and the shared state is left to them.
            return;
        }
        catch
        {
            // Any other failure of the current run leaves no analyses, so options and estimates
            // fall back to file size and page count.
            if (IsCurrentAnalysis(generation, cancellation)) currentAnalyses = Array.Empty<CompressionAnalysisResult>();
        }
        finally
        {
            // Only the current run clears the flag, rebuilds options preferring the remembered
            // bytes, and disposes its own source; a superseded run's source was already disposed
            // by whoever replaced it.
            if (IsCurrentAnalysis(generation, cancellation))
            {
                IsCompressionAnalysisRunning = false;
                RefreshTargetSizeOptions(preferredTargetBytes);
                analysisPreferredTargetBytes = SelectedTargetSize?.Bytes;
                cancellation.Dispose();
                analysisCancellation = null;
            }
        }
    }

    /// <summary>
    /// Both checks are needed: withdrawing target-size mode raises the generation without creating
    /// a source, and a new run replaces the source.
    /// </summary>
    private bool IsCurrentAnalysis(long generation, CancellationTokenSource cancellation)
        => generation == Volatile.Read(ref analysisGeneration) && ReferenceEquals(analysisCancellation, cancellation);

    private void RefreshTargetSizeOptions(long? preferredTargetBytes = null)
    {
        // Without target-size availability there are no choices, no selection and no remembered
        // preference.
        if (!IsTargetSizeModeAvailable)
        {
            TargetSizeOptions.Clear();
            SelectedTargetSize = null;
            analysisPreferredTargetBytes = null;
            OnPropertyChanged(nameof(HasTargetSizeOptions));
            OnPropertyChanged(nameof(CanUseTargetSizeMode));
            OnPropertyChanged(nameof(IsTargetSizeControlVisible));
            OnPropertyChanged(nameof(TargetSizeAvailabilityHint));
            return;
        }

        // An explicit preference wins over the current selection.
        var currentBytes = preferredTargetBytes ?? SelectedTargetSize?.Bytes;
        var fileSize = Files.Where(file => file.IsValid).Sum(file => file.Item.FileSize);
        // Files without a known page count count as one page.
        var pageCount = Files.Where(file => file.IsValid).Sum(file => file.Item.PageCount.GetValueOrDefault(1));
        // Analysis bounds are used only when they cover every valid file; otherwise null lets the
        // factory work from size and pages alone.
        var estimatedMinimumBytes = currentAnalyses.Count != Files.Count(file => file.IsValid)
            ? (long?)null
            : currentAnalyses.Sum(analysis => analysis.EstimatedMinimumBytes);
        var estimatedMaximumBytes = currentAnalyses.Count != Files.Count(file => file.IsValid)
            ? (long?)null
            : currentAnalyses.Sum(analysis => analysis.EstimatedMaximumBytes);
        var options = TargetSizeOptionsFactory.Create(
            fileSize,
            PreserveTextWhenPossible,
            RemoveMetadata,
            (label, bytes) => new CompressionTargetSizeOptionViewModel(label, bytes),
            pageCount,
            estimatedMinimumBytes,
            estimatedMaximumBytes);

        TargetSizeOptions.Clear();
        foreach (var option in options)
            TargetSizeOptions.Add(option);

        // Keeps the preferred byte count when an option has exactly that value, else the first
        // option, else null for an empty list. Assigning it runs OnSelectedTargetSizeChanged,
        // which drops any measured output size.
        SelectedTargetSize = (currentBytes.HasValue
            ? TargetSizeOptions.FirstOrDefault(option => option.Bytes == currentBytes.Value) ?? TargetSizeOptions.FirstOrDefault()
            : TargetSizeOptions.FirstOrDefault());
        OnPropertyChanged(nameof(HasTargetSizeOptions));
        OnPropertyChanged(nameof(CanUseTargetSizeMode));
        OnPropertyChanged(nameof(IsTargetSizeControlVisible));
        OnPropertyChanged(nameof(TargetSizeAvailabilityHint));
    }

    private void OnFilesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        // Runs on every add, remove and reset of Files, so availability follows each single
        // change.
        ReconcileTargetSizeModeAvailability();
        OnPropertyChanged(nameof(IsTargetSizeModeAvailable));
    }

    private void ReconcileTargetSizeModeAvailability()
    {
        // With at most one file the option is listed; otherwise the mode is left, the option
        // removed, and any analysis, options and preference discarded.
        var modeOptionsContainTargetSize = ModeOptions.Contains(targetSizeModeOption);
        if (IsTargetSizeModeAvailable)
        {
            if (!modeOptionsContainTargetSize)
                ModeOptions.Add(targetSizeModeOption);

            return;
        }

        // Leaving the mode before removing its option means the mode always has a match in
        // ModeOptions.
        if (CompressionMode == PdfCompressionMode.TargetSize)
            CompressionMode = PdfCompressionMode.Balanced;

        if (modeOptionsContainTargetSize)
            ModeOptions.Remove(targetSizeModeOption);

        // Raising the generation and nulling the source make any running analysis stale, so its
        // finally block skips the reset done here.
        Interlocked.Increment(ref analysisGeneration);
        var cancellation = analysisCancellation;
        analysisCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
        currentAnalyses = Array.Empty<CompressionAnalysisResult>();
        TargetSizeOptions.Clear();
        SelectedTargetSize = null;
        analysisPreferredTargetBytes = null;
        IsCompressionAnalysisRunning = false;
        OnPropertyChanged(nameof(HasTargetSizeOptions));
        OnPropertyChanged(nameof(CanUseTargetSizeMode));
        OnPropertyChanged(nameof(IsTargetSizeControlVisible));
        OnPropertyChanged(nameof(TargetSizeAvailabilityHint));
        OnPropertyChanged(nameof(SizeSummary));
    }

    private string CreateSizeSummary()
    {
        // Picks the size line: an empty text for no valid bytes, the measured result after a run,
        // an estimated range when the factory returns one, or the plain original size.
        var originalTotal = Files.Where(file => file.IsValid).Sum(file => file.Item.FileSize);
        if (originalTotal <= 0)
            return localizationService.GetString("Compress.Size.Empty");

        if (lastOutputTotalSize.HasValue)
            return localizationService.Format("Compress.Size.Actual", FormatFileSize(originalTotal), FormatFileSize(lastOutputTotalSize.Value));

        var pageCount = Files.Where(file => file.IsValid).Sum(file => file.Item.PageCount.GetValueOrDefault(1));
        // Analysis upper bounds exist only for Balanced and Strong and only when analyses cover
        // all valid files; other cases leave the factory to estimate from size and pages.
        var maximumBytes = currentAnalyses.Count == Files.Count(file => file.IsValid)
            ? CompressionMode switch
            {
                PdfCompressionMode.Balanced => (long?)currentAnalyses.Sum(analysis => analysis.EstimatedBalancedBytes),
                PdfCompressionMode.Strong => (long?)currentAnalyses.Sum(analysis => analysis.EstimatedStrongBytes),
                _ => null
            }
            : null;
        var estimate = CompressionSizeEstimateFactory.Create(
            originalTotal,
            pageCount,
            CompressionMode,
            PreserveTextWhenPossible,
            RemoveMetadata,
            SelectedTargetSize?.Bytes,
            maximumBytes);
        if (estimate.HasValue)
            return localizationService.Format("Compress.Size.EstimatedRange", FormatFileSize(originalTotal), FormatFileSize(estimate.Value.LowerBytes), FormatFileSize(estimate.Value.UpperBytes));

        return localizationService.Format("Compress.Size.Estimate", FormatFileSize(originalTotal));
    }

    private static string FormatFileSize(long bytes)
    {
        // Binary units with at most one decimal: 900 gives 900 B, 1,536 gives 1.5 KB, 3,145,728
        // gives 3 MB.
        if (bytes < 1024)
            return $"{bytes} B";

        var kb = bytes / 1024d;
        if (kb < 1024)
            return $"{kb:0.#} KB";

        return $"{kb / 1024d:0.#} MB";
    }

    partial void OnCompressionModeChanged(PdfCompressionMode value)
    {
        // Picking target-size mode while unavailable is undone by setting Balanced, which
        // re-enters this hook and raises the notifications there.
        if (value == PdfCompressionMode.TargetSize && !IsTargetSizeModeAvailable)
        {
            CompressionMode = PdfCompressionMode.Balanced;
            return;
        }

        ClearMeasuredOutputSize();
        OnPropertyChanged(nameof(IsTargetSizeMode));
        OnPropertyChanged(nameof(CanUseTargetSizeMode));
        OnPropertyChanged(nameof(IsTargetSizeControlVisible));
        OnPropertyChanged(nameof(SelectedModeDescription));
        OnPropertyChanged(nameof(ModeWarning));
        OnPropertyChanged(nameof(TargetSizeAvailabilityHint));
        OnPropertyChanged(nameof(SizeSummary));
        CompressCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedTargetSizeChanged(CompressionTargetSizeOptionViewModel? value)
    {
        // A new target changes both the estimate and whether CompressCommand can run.
        ClearMeasuredOutputSize();
        OnPropertyChanged(nameof(SizeSummary));
        CompressCommand.NotifyCanExecuteChanged();
    }

    partial void OnPreserveTextWhenPossibleChanged(bool value)
    {
        // Both flags are part of the analysis request, so changing either starts a new analysis
        // and drops any measured size.
        ClearMeasuredOutputSize();
        StartCompressionAnalysis();
        OnPropertyChanged(nameof(TargetSizeAvailabilityHint));
        OnPropertyChanged(nameof(SizeSummary));
    }

    partial void OnRemoveMetadataChanged(bool value)
    {
        // Same as the text flag: the analysis request carries this value, so the analysis
        // restarts.
        ClearMeasuredOutputSize();
        StartCompressionAnalysis();
        OnPropertyChanged(nameof(TargetSizeAvailabilityHint));
        OnPropertyChanged(nameof(SizeSummary));
    }
}
