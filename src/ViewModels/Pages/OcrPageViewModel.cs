/*
 * The text-recognition page: PDFs and images go in (checked by the OCR service's
 * ValidateInputsAsync), one text file or searchable PDF per input comes out. The language list has
 * the "all languages" row first (automatic detection over every installed pack) and one row per
 * pinned pack; a missing pack, or all missing packs, can be installed from the page. A run asks
 * before many files or replacements, mirrors itself in the batch queue, and shows the recognized
 * text, the result and the pages that failed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class OcrPageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly IOcrService ocrService;
    private readonly IOcrLanguagePackService ocrLanguagePackService;
    private readonly IBatchQueueService batchQueueService;
    private readonly ISettingsService? settingsService;
    private readonly IAppLogger logger;
    /// <summary>
    /// Captured when the view model is built, so it is the constructing thread's context.
    /// OnLanguagePacksChanged posts reloads to it when the event is raised on another thread. It is
    /// null when the view model is built on a thread without a context, and then reloads run on the
    /// raising thread.
    /// </summary>
    private readonly SynchronizationContext? uiContext = SynchronizationContext.Current;
    /// <summary>
    /// Created for each run in RunOcrAsync and disposed and set to null in its finally block.
    /// CancelOcr and the batch queue's cancel callback both go through the null-conditional, so a
    /// cancel that arrives after the run has ended does nothing.
    /// </summary>
    private CancellationTokenSource? ocrCancellation;
    /// <summary>
    /// Lives only for one InstallSelectedLanguageAsync call. It is disposed and set to null in that
    /// call's finally block, so CancelLanguageInstall outside an install is a no-op.
    /// </summary>
    private CancellationTokenSource? languageInstallCancellation;

    /// <summary>
    /// True from queueing until RunOcrAsync's finally block; editing is locked meanwhile.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditWorkflow))]
    [NotifyCanExecuteChangedFor(nameof(RunOcrCommand), nameof(CancelOcrCommand), nameof(AddFilesCommand), nameof(RemoveFileCommand), nameof(RemoveSelectedCommand), nameof(ClearListCommand), nameof(ChooseOutputFolderCommand), nameof(InstallSelectedLanguageCommand))]
    private bool isRunning;

    /// <summary>
    /// True while a language pack installs from this page; a run cannot start meanwhile.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditWorkflow))]
    [NotifyCanExecuteChangedFor(nameof(RunOcrCommand), nameof(InstallSelectedLanguageCommand), nameof(CancelLanguageInstallCommand), nameof(AddFilesCommand), nameof(RemoveFileCommand), nameof(RemoveSelectedCommand), nameof(ClearListCommand), nameof(ChooseOutputFolderCommand))]
    private bool isLanguageBusy;

    /// <summary>
    /// Reset to 0 when an install starts. It only rises through Math.Max and is set to 100 after a
    /// successful install; a cancelled or failed install leaves it where the last report put it.
    /// </summary>
    [ObservableProperty]
    private double languageProgress;

    [ObservableProperty]
    private string languageStatus = string.Empty;

    /// <summary>
    /// Replaced by every language reload with a new row instance. Each change re-runs validation
    /// through OnSelectedLanguageChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallSelectedLanguageCommand))]
    private OcrLanguagePackViewModel? selectedLanguage;

    /// <summary>
    /// Starts as OutputTypeOptions[0], the searchable-PDF option. CreateRequest falls back to
    /// SearchablePdf if it is ever null.
    /// </summary>
    [ObservableProperty]
    private OcrOutputTypeOptionViewModel selectedOutputType;

    /// <summary>
    /// Parsed in GetBlockingValidationKey once per PDF input, against that file's page count. Image
    /// inputs are not checked against it.
    /// </summary>
    [ObservableProperty]
    private string pageRangeText = "1-end";

    /// <summary>
    /// Starts from the settings-based resolver. ImportPathsAsync fills it from the first valid
    /// input only while it is blank.
    /// </summary>
    [ObservableProperty]
    private string outputFolder;

    /// <summary>
    /// Set to 0 when a run starts, raised only through Math.Max in the progress callback, and set
    /// to 100 on success.
    /// </summary>
    [ObservableProperty]
    private double progress;

    /// <summary>
    /// Holds already formatted text, so it is not rebuilt by RefreshLocalization.
    /// </summary>
    [ObservableProperty]
    private string ocrStatus;

    /// <summary>
    /// Already formatted text: cancellation and failure messages, or the success or partial summary
    /// with recognition notes appended.
    /// </summary>
    [ObservableProperty]
    private string resultSummary = string.Empty;

    /// <summary>The text of every recognized page of the last run, each under its page header.</summary>
    [ObservableProperty]
    private string recognizedText = string.Empty;

    /// <summary>
    /// Always the localized text of GetBlockingValidationKey's result, or the ready text;
    /// RefreshOcrState rewrites it.
    /// </summary>
    [ObservableProperty]
    private string validationMessage;

    /// <summary>
    /// Every service except localization is optional. A missing service is replaced by a concrete
    /// default, and a missing settings service stays null.
    /// </summary>
    public OcrPageViewModel(
        ILocalizationService localizationService,
        IDialogService? dialogService = null,
        IOcrService? ocrService = null,
        IOcrLanguagePackService? ocrLanguagePackService = null,
        IBatchQueueService? batchQueueService = null,
        ISettingsService? settingsService = null,
        IAppLogger? logger = null)
        : base(
            localizationService,
            "Navigation.OCR",
            "Page.OCR.Description",
            "Page.OCR.Empty.Title",
            "Page.OCR.Empty.Description",
            ["Ocr.Action.AddFiles", "Ocr.Action.Run"])
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService ?? new WpfDialogService();
        this.logger = logger ?? NullAppLogger.Instance;
        // Built before the OCR service, because the default OCR service takes this pack service;
        // both defaults share the resolved logger.
        this.ocrLanguagePackService = ocrLanguagePackService ?? new OcrLanguagePackService(null, this.logger);
        this.ocrService = ocrService ?? new TesseractOcrService(this.ocrLanguagePackService, logger: this.logger);
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        // Kept nullable. With null, CreateRequest sends an empty naming pattern, and the guards
        // and folder resolver receive null.
        this.settingsService = settingsService;

        InputFiles = [];
        Languages = [];
        PageFailures = [];
        // Both options are passed true for the same constructor argument. The order matters: index
        // 0 becomes the default selection on the next line.
        OutputTypeOptions =
        [
            new(OcrOutputType.SearchablePdf, "Ocr.Output.SearchablePdf", "Ocr.Output.SearchablePdf.Description", true, localizationService),
            new(OcrOutputType.PlainText, "Ocr.Output.PlainText", "Ocr.Output.PlainText.Description", true, localizationService),
        ];
        selectedOutputType = OutputTypeOptions[0];
        outputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        ocrStatus = localizationService.GetString("Convert.Status.Ready");
        validationMessage = localizationService.GetString("Ocr.Validation.SelectInput");
        // External pack changes reload the language rows through OnLanguagePacksChanged. This
        // page's own installs reload them at the end of InstallSelectedLanguageAsync instead.
        this.ocrLanguagePackService.LanguagePacksChanged += OnLanguagePacksChanged;
        // The first listing starts without being awaited. ReloadLanguagesSafelyAsync catches and
        // logs listing errors, so this task does not fault from them; callers can await it to know
        // the rows exist.
        InitialLanguageLoadTask = ReloadLanguagesSafelyAsync();
    }

    public ObservableCollection<OcrInputFileViewModel> InputFiles { get; }

    /// <summary>The "all languages" row first, then one row per pinned pack.</summary>
    public ObservableCollection<OcrLanguagePackViewModel> Languages { get; }

    public IReadOnlyList<OcrOutputTypeOptionViewModel> OutputTypeOptions { get; }

    /// <summary>One "file / Page n" line per page that the last run could not recognize.</summary>
    public ObservableCollection<string> PageFailures { get; }

    public Task InitialLanguageLoadTask { get; }

    /// <summary>
    /// False while a run or a pack install is active. It is the CanExecute of AddFiles and
    /// ChooseOutputFolder and the first condition of every other Can method, and ImportPathsAsync
    /// checks it again itself.
    /// </summary>
    public bool CanEditWorkflow => !IsRunning && !IsLanguageBusy;

    /// <summary>
    /// Not raised by the collection itself; RefreshOcrState raises it after each list change.
    /// </summary>
    public bool HasInputFiles => InputFiles.Count > 0;

    public bool HasPageFailures => PageFailures.Count > 0;

    /// <summary>
    /// The labels read the localization service on every get. RefreshLocalization raises their
    /// change notifications so bound text follows a language switch. Some reuse keys of other
    /// pages, such as the split range label and the merge folder label.
    /// </summary>
    public string AddFilesLabel => localizationService.GetString("Ocr.Action.AddFiles");

    public string RemoveSelectedLabel => localizationService.GetString("Import.Action.RemoveSelected");

    public string ClearListLabel => localizationService.GetString("Import.Action.ClearList");

    public string RemoveLabel => localizationService.GetString("Common.Remove");

    public string LanguageLabel => localizationService.GetString("Ocr.Language.Label");

    public string LanguageHelpText => localizationService.GetString("Ocr.Language.Help");

    public string OutputTypeLabel => localizationService.GetString("Ocr.Output.Label");

    public string PageRangeLabel => localizationService.GetString("Split.Range.Label");

    public string OutputFolderLabel => localizationService.GetString("Merge.Output.Folder");

    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");

    public string RunLabel => localizationService.GetString("Ocr.Action.Run");

    public string CancelLabel => localizationService.GetString("Common.Cancel");

    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");

    public string RecognizedTextTitle => localizationService.GetString("Ocr.Result.Text.Title");

    /// <summary>
    /// Automatic detection needs every pinned pack installed, as the OCR service checks the
    /// candidates against the installed packs.
    /// </summary>
    public bool IsAutomaticLanguageSelectionReady =>
        SelectedLanguage?.IsAllLanguages == true
        && SelectedLanguage.AllLanguagesTotalCount > 0
        && SelectedLanguage.AllLanguagesMissingCount == 0
        && GetAutomaticCandidateLanguageCodes().Count == SelectedLanguage.AllLanguagesTotalCount;

    /// <summary>
    /// The base class refreshes first, then every input row, language row and output option, then
    /// the labels. RefreshOcrState comes last so ValidationMessage is re-read in the new language.
    /// OcrStatus, ResultSummary, LanguageStatus and RecognizedText are stored strings and are not
    /// rebuilt here.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        foreach (var file in InputFiles)
        {
            file.RefreshLocalization();
        }

        foreach (var language in Languages)
        {
            language.RefreshLocalization();
        }

        foreach (var option in OutputTypeOptions)
        {
            option.RefreshLocalization();
        }

        OnPropertyChanged(nameof(AddFilesLabel));
        OnPropertyChanged(nameof(RemoveSelectedLabel));
        OnPropertyChanged(nameof(ClearListLabel));
        OnPropertyChanged(nameof(RemoveLabel));
        OnPropertyChanged(nameof(LanguageLabel));
        OnPropertyChanged(nameof(LanguageHelpText));
        OnPropertyChanged(nameof(OutputTypeLabel));
        OnPropertyChanged(nameof(PageRangeLabel));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(RunLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(RecognizedTextTitle));
        RefreshOcrState();
    }

    /// <summary>
    /// Each of these four hooks re-runs validation, so a change of language, output type, range or
    /// folder immediately updates ValidationMessage and the run command's state.
    /// </summary>
    partial void OnSelectedLanguageChanged(OcrLanguagePackViewModel? value) => RefreshOcrState();

    partial void OnSelectedOutputTypeChanged(OcrOutputTypeOptionViewModel value) => RefreshOcrState();

    partial void OnPageRangeTextChanged(string value) => RefreshOcrState();

    partial void OnOutputFolderChanged(string value) => RefreshOcrState();

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task AddFilesAsync()
    {
        // A cancelled picker returns an empty list, and nothing happens. ImportPathsAsync
        // re-checks CanEditWorkflow, because a run or install may have started while the dialog
        // was open.
        var paths = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("Ocr.Dialog.AddFiles.Title"),
            localizationService.GetString("Ocr.Dialog.Filter"),
            AllowMultiple: true));
        if (paths.Count > 0)
        {
            await ImportPathsAsync(paths);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRemoveFile))]
    private void RemoveFile(OcrInputFileViewModel? file)
    {
        // Remove returns false for a row that is no longer listed, so a stale row leaves the
        // status and validation untouched.
        if (file is not null && InputFiles.Remove(file))
        {
            OcrStatus = localizationService.GetString("Import.Status.RemovedSelected");
            RefreshOcrState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelected()
    {
        // ToArray takes a snapshot first, because removing from InputFiles while enumerating its
        // live Where query would break the enumeration.
        foreach (var file in InputFiles.Where(file => file.IsSelected).ToArray())
        {
            InputFiles.Remove(file);
        }

        // The status is written unconditionally. CanRemoveSelected only enables the command while
        // at least one row is selected.
        OcrStatus = localizationService.GetString("Import.Status.RemovedSelected");
        RefreshOcrState();
    }

    /// <summary>
    /// Delegates to ResetWorkflow, so clearing the list also clears the recognized text, page
    /// failures and result panel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearList))]
    private void ClearList() => ResetWorkflow();

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task ChooseOutputFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(
            localizationService.GetString("SmartRecipes.OutputLocation.DialogTitle"),
            string.IsNullOrWhiteSpace(OutputFolder) ? null : OutputFolder));
        // CanEditWorkflow is checked again after the dialog, because a run or install may have
        // begun meanwhile. A blank result means the picker was cancelled and keeps the current
        // folder.
        if (CanEditWorkflow && !string.IsNullOrWhiteSpace(folder))
        {
            OutputFolder = folder;
        }
    }

    /// <summary>Empties the list and the last result; language, output type and folder are kept.</summary>
    [RelayCommand]
    private void ResetWorkflow()
    {
        InputFiles.Clear();
        PageFailures.Clear();
        // PageFailures gives no notification for the computed HasPageFailures, so each clear or
        // fill of the list raises it by hand.
        OnPropertyChanged(nameof(HasPageFailures));
        RecognizedText = string.Empty;
        Progress = 0;
        OcrStatus = localizationService.GetString("Import.Status.Cleared");
        ResultSummary = string.Empty;
        // Clears the shared result panel of the base class that ShowWorkflowResult filled after
        // the last run.
        ClearWorkflowResultPresentation();
        RefreshOcrState();
    }

    /// <summary>
    /// Installs the selected pack, or every missing pack when the "all languages" row is selected,
    /// then lists the packs again so the selection shows its new state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallSelectedLanguage))]
    private async Task InstallSelectedLanguageAsync()
    {
        // With no row selected there is nothing to install; CanInstallSelectedLanguage normally
        // prevents this path.
        if (SelectedLanguage is not { } language)
        {
            return;
        }

        // Captured before any await, so the status texts keep the name even after the reload at
        // the end replaces the rows.
        var languageName = language.DisplayName;
        languageInstallCancellation = new CancellationTokenSource();
        // The row's IsBusy marks that row, while IsLanguageBusy locks the page and makes
        // OnLanguagePacksChanged skip its reloads until the install ends.
        language.IsBusy = true;
        IsLanguageBusy = true;
        LanguageProgress = 0;
        // The bulk path shows no text until its first progress report; the single path shows its
        // installing text at once.
        LanguageStatus = language.IsAllLanguages
            ? string.Empty
            : localizationService.Format("Ocr.Language.Status.InstallingNamed", languageName);
        // Progress<T> posts its callbacks to the captured context, so a report can land after the
        // awaited install returns. The gate is stopped before each final status is written and
        // again in finally for the failing paths.
        var progressGate = new OperationProgressGate();
        try
        {
            if (language.IsAllLanguages)
            {
                var bulkProgress = new Progress<OcrBulkLanguageDownloadProgress>(info => progressGate.Apply(() =>
                {
                    // Math.Max keeps the bar from moving back. For example, a report of 35 after
                    // one of 40 leaves it at 40, and the status shows the rounded 40.
                    LanguageProgress = Math.Max(LanguageProgress, info.PercentComplete);
                    // A temporary row view model is built only to get the localized display name
                    // of the pack being downloaded.
                    LanguageStatus = localizationService.Format(
                        "Settings.OcrLanguages.All.Status.Progress",
                        info.CatalogIndex,
                        info.CatalogCount,
                        new OcrLanguagePackViewModel(info.Language, localizationService).DisplayName,
                        Math.Round(LanguageProgress));
                }));
                // The coordinator installs every missing pack and returns how many are ready and
                // which codes failed; a partial failure is reported through the result, not
                // thrown.
                var result = await OcrBulkLanguageDownloadCoordinator.InstallMissingAsync(ocrLanguagePackService, bulkProgress, languageInstallCancellation.Token);
                progressGate.Stop();
                // Zero failed codes gives the complete text with the ready count; otherwise the
                // partial text carries both the ready and the failed counts.
                LanguageStatus = result.FailedLanguageCodes.Count == 0
                    ? localizationService.Format("Settings.OcrLanguages.All.Status.Complete", result.ReadyCount)
                    : localizationService.Format("Settings.OcrLanguages.All.Status.Partial", result.ReadyCount, result.FailedLanguageCodes.Count);
            }
            else
            {
                var packProgress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
                {
                    LanguageProgress = Math.Max(LanguageProgress, info.PercentComplete);
                    LanguageStatus = localizationService.Format("Ocr.Language.Status.Downloading", languageName, Math.Round(LanguageProgress));
                }));
                // Installs the one pack by its trained-data code; a failure here throws and lands
                // in the catch blocks below.
                await ocrLanguagePackService.InstallAsync(language.TrainedDataCode, packProgress, languageInstallCancellation.Token);
                progressGate.Stop();
                LanguageStatus = localizationService.Format("Ocr.Language.Status.InstalledNamed", languageName);
            }

            // Reached after both branches, including a bulk install with some failed packs, so the
            // bar shows 100 next to a partial status.
            LanguageProgress = 100;
        }
        catch (OperationCanceledException)
        {
            // A cancelled install only sets the status and is not logged.
            LanguageStatus = localizationService.GetString("Validation.OperationCancelled");
        }
        catch (Exception exception)
        {
            LanguageStatus = language.IsAllLanguages
                ? localizationService.GetString("Settings.OcrLanguages.All.Status.Failed")
                : localizationService.Format("Ocr.Language.Status.InstallFailedNamed", languageName);
            // LogAsync swallows logger errors, so a failing log write cannot replace this failure
            // path.
            await LogAsync("OCR language installation failed from the OCR page.", exception);
        }
        finally
        {
            progressGate.Stop();
            language.IsBusy = false;
            IsLanguageBusy = false;
            // Disposed and set to null, so CancelLanguageInstall after the install does nothing.
            languageInstallCancellation?.Dispose();
            languageInstallCancellation = null;
        }

        // Runs after every outcome, cancellation and failure included. A single install keeps its
        // row selected by code; after a bulk install no code is passed, and since the
        // all-languages row is not a specific language, the reload selects that row again.
        await ReloadLanguagesSafelyAsync(language.IsAllLanguages ? null : language.TrainedDataCode);
    }

    /// <summary>
    /// The command is enabled by IsLanguageBusy itself, so Cancel is available only during an
    /// install; the null-conditional covers the gap after finally.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsLanguageBusy))]
    private void CancelLanguageInstall() => languageInstallCancellation?.Cancel();

    /// <summary>
    /// The predicted outputs (one per input) drive the many-files and the replacement
    /// confirmations; declining either stops before anything is queued.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunOcr))]
    private async Task RunOcrAsync()
    {
        var requestSnapshot = CreateRequest(OutputCollisionBehavior.ReplaceExistingConfirmed);
        // The guard decides on the input count, which equals the output count because each input
        // gives one output.
        if (!await new ManyOutputConfirmationGuard(localizationService, dialogService, settingsService).ConfirmIfNeededAsync(requestSnapshot.InputPaths.Count))
        {
            OcrStatus = localizationService.GetString("Convert.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        // With automatic detection GetRequestedOutputPaths returns an empty list, so the guard has
        // no paths to confirm.
        var decision = await new OutputReplacementGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(GetRequestedOutputPaths(requestSnapshot));
        if (!decision.ShouldContinue)
        {
            OcrStatus = localizationService.GetString("Convert.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        // The with expression copies the record, changing only the collision behaviour.
        var request = requestSnapshot with { CollisionBehavior = decision.CollisionBehavior };
        // The queue item is created only after both confirmations, so a declined run leaves no
        // entry in the batch queue.
        var queueItem = batchQueueService.Enqueue(localizationService.GetString("Ocr.Queue.Title"), request.OutputFolder, request.InputPaths.Count);
        batchQueueService.Start(queueItem.Id);
        ocrCancellation = new CancellationTokenSource();
        // The callback reads the field when it is invoked. A cancel from the queue after finally
        // has set it to null does nothing.
        batchQueueService.RegisterCancellation(queueItem.Id, () => ocrCancellation?.Cancel());
        IsRunning = true;
        Progress = 0;
        OcrStatus = localizationService.GetString("Convert.Status.Validating");
        ResultSummary = string.Empty;
        RecognizedText = string.Empty;
        // Earlier results are cleared before the service starts, so a failed or cancelled run
        // shows no stale text or failure lines.
        PageFailures.Clear();
        OnPropertyChanged(nameof(HasPageFailures));
        ClearWorkflowResultPresentation();
        var progressGate = new OperationProgressGate();
        var progress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
        {
            Progress = Math.Max(Progress, info.PercentComplete);
            // The status stays on the validating text while reports carry 0 and switches to
            // running once a positive percent arrives.
            if (info.PercentComplete > 0)
            {
                OcrStatus = localizationService.GetString("Convert.Status.Running");
            }

            // The queue gets the service's message when there is one, else the page status, along
            // with the clamped page progress.
            batchQueueService.ReportProgress(queueItem.Id, Progress, string.IsNullOrWhiteSpace(info.Message) ? OcrStatus : info.Message, info.IsIndeterminate);
        }));

        try
        {
            // Only a finally block follows, so an exception from the service leaves this method
            // after the page has been unlocked.
            var result = await ocrService.RunOcrAsync(request, progress, ocrCancellation.Token);
            progressGate.Stop();
            // Every status the service can return, including cancellation, is turned into page and
            // queue state by ApplyOcrResult.
            ApplyOcrResult(result, queueItem.Id);
        }
        finally
        {
            progressGate.Stop();
            IsRunning = false;
            ocrCancellation?.Dispose();
            ocrCancellation = null;
            // Re-enables the commands and re-runs validation now that IsRunning is false.
            RefreshOcrState();
        }
    }

    /// <summary>Only signals the token; the service's UserCancelled result updates the page.</summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void CancelOcr() => ocrCancellation?.Cancel();

    /// <summary>
    /// Dropped paths and paths handed over from another page both take the same import path.
    /// </summary>
    public Task ImportDroppedPathsAsync(IEnumerable<string> paths) => ImportPathsAsync(paths);

    public Task ImportSharedPathsAsync(IEnumerable<string> paths) => ImportPathsAsync(paths);

    /// <summary>
    /// Every file is listed with its check result; an unusable one blocks the run until removed.
    /// </summary>
    private async Task ImportPathsAsync(IEnumerable<string> paths)
    {
        // Imports during a run or an install are ignored without any status change.
        if (!CanEditWorkflow)
        {
            return;
        }

        // Blank entries are dropped; for example, "a.pdf", "" and " " become one path, and an
        // all-blank list reports that no files were found.
        var pathArray = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        if (pathArray.Length == 0)
        {
            OcrStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        // The duplicate guard compares the new paths with the paths already listed. When it does
        // not continue, nothing from this batch is imported.
        var duplicateDecision = await new DuplicateImportGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(pathArray, InputFiles.Select(file => file.Path));
        if (!duplicateDecision.ShouldContinue)
        {
            OcrStatus = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        OcrStatus = localizationService.Format("Import.Status.Validating", pathArray.Length);
        // Every validated item is listed, valid or not; the invalid ones then block the run
        // through GetBlockingValidationKey.
        var items = await ocrService.ValidateInputsAsync(pathArray);
        foreach (var item in items)
        {
            var file = new OcrInputFileViewModel(item, localizationService);
            // Lets RemoveSelectedCommand follow checkbox changes on each row.
            file.PropertyChanged += OnInputFilePropertyChanged;
            InputFiles.Add(file);
        }

        // Only a blank folder is filled, from the first valid item; a folder the user chose is
        // never overwritten here.
        if (string.IsNullOrWhiteSpace(OutputFolder) && items.FirstOrDefault(item => item.IsValid) is { } firstValid)
        {
            OutputFolder = DefaultOutputFolderResolver.ResolveForImport(settingsService, firstValid.Path);
        }

        // Reports the valid and invalid counts of this batch only, not of the whole list.
        OcrStatus = localizationService.Format(
            "Import.Status.Imported",
            items.Count(item => item.IsValid),
            items.Count(item => !item.IsValid),
            0);
        RefreshOcrState();
    }

    private OcrRequest CreateRequest(OutputCollisionBehavior collisionBehavior)
    {
        // The all-languages row sends an empty language code plus the installed candidate codes. A
        // specific row sends its own code and no candidates.
        var automatic = SelectedLanguage?.IsAllLanguages == true;
        var outputType = SelectedOutputType?.Value ?? OcrOutputType.SearchablePdf;
        // The extension is passed into the naming pattern so the composed name matches the output
        // type.
        var extension = outputType == OcrOutputType.PlainText ? ".txt" : ".pdf";
        return new OcrRequest(
            InputFiles.Select(file => file.Path).ToArray(),
            automatic ? string.Empty : SelectedLanguage?.TrainedDataCode ?? string.Empty,
            outputType,
            PageRangeText,
            OutputFolder,
            settingsService is null
                ? string.Empty
                : SettingsOutputNameFormatter.ComposePattern(settingsService.Current.DefaultOutputNamingPattern, " - OCR", extension),
            collisionBehavior)
        {
            PageHeaderFormat = localizationService.GetString("Ocr.Preview.PageHeader"),
            LanguageSelectionMode = automatic ? OcrLanguageSelectionMode.Automatic : OcrLanguageSelectionMode.Specific,
            CandidateLanguageCodes = automatic ? GetAutomaticCandidateLanguageCodes() : [],
        };
    }

    /// <summary>
    /// Names the outputs as the service will for one specific language. With automatic detection
    /// the names carry the detected languages, which are unknown beforehand, so nothing is
    /// predicted and the run keeps AutoRename.
    /// </summary>
    private static IReadOnlyList<string> GetRequestedOutputPaths(OcrRequest request)
    {
        // Automatic detection yields no prediction; the run then keeps the collision behaviour the
        // guard returns for an empty list.
        if (request.LanguageSelectionMode == OcrLanguageSelectionMode.Automatic)
        {
            return [];
        }

        // One timestamp is taken for the whole list so every predicted name uses the same time.
        var timestamp = DateTimeOffset.Now;
        try
        {
            return request.InputPaths
                .Select(path => request.OutputType == OcrOutputType.PlainText
                    ? OcrOutputNameFormatter.FormatTextFileName(request.NamingPattern, Path.GetFileNameWithoutExtension(path), request.LanguageCode.Trim(), timestamp)
                    : OcrOutputNameFormatter.FormatPdfFileName(request.NamingPattern, Path.GetFileNameWithoutExtension(path), request.LanguageCode.Trim(), timestamp))
                .Select(name => Path.GetFullPath(Path.Combine(request.OutputFolder, name)))
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return [];
        }
    }

    private void ApplyOcrResult(OcrResult result, Guid queueItemId)
    {
        // Each result status sets the page status, the summary and the result panel, and closes
        // the queue item with the matching call.
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                Progress = 100;
                OcrStatus = localizationService.GetString("Convert.Status.Completed");
                // Only pages that succeeded are shown, each under a header built from the file
                // name and page number and separated by a blank line; the text is trimmed.
                RecognizedText = string.Join(
                    Environment.NewLine + Environment.NewLine,
                    result.PageTexts
                        .Where(page => page.RecognitionSucceeded)
                        .Select(page => localizationService.Format("Ocr.Preview.PageHeader", Path.GetFileName(page.SourcePath), page.PageNumber)
                            + Environment.NewLine
                            + page.Text.Trim()));
                foreach (var failure in result.PageFailures)
                {
                    // Failure lines use the same header format but with the service's display name
                    // for the source.
                    PageFailures.Add(localizationService.Format("Ocr.Preview.PageHeader", failure.SourceDisplayName, failure.PageNumber));
                }

                OnPropertyChanged(nameof(HasPageFailures));
                var recognizedPages = result.PageTexts.Count(page => page.RecognitionSucceeded);
                // A partial result appends at most the first five failure lines, joined by "; ".
                // For example, eight failed pages show five, while the counts in the text still
                // say eight.
                ResultSummary = result.HasPageFailures
                    ? localizationService.Format("Ocr.Result.Partial", recognizedPages, result.PageFailures.Count, result.OutputPaths.Count, result.Elapsed.TotalSeconds)
                        + " " + string.Join("; ", PageFailures.Take(5))
                    : localizationService.Format("Ocr.Result.Success", recognizedPages, result.OutputPaths.Count, result.Elapsed.TotalSeconds);
                var notes = CreateRecognitionNotes(result);
                // The notes go on their own line only when CreateRecognitionNotes returned
                // something.
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    ResultSummary += Environment.NewLine + notes;
                }

                ShowWorkflowResult(
                    result.HasPageFailures ? WorkflowPresentationState.Partial : WorkflowPresentationState.Success,
                    ResultSummary,
                    result.OutputPaths,
                    primaryCommand: RunOcrCommand,
                    secondaryCommand: ResetWorkflowCommand);
                // The queue item gets the same summary and output paths as the page.
                batchQueueService.Complete(queueItemId, ResultSummary, result.OutputPaths);
                break;
            case OperationResultStatus.UserCancelled:
                OcrStatus = localizationService.GetString("Convert.Status.Cancelled");
                ResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(WorkflowPresentationState.Cancelled, ResultSummary, primaryCommand: RunOcrCommand, secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Cancel(queueItemId);
                break;
            case OperationResultStatus.ValidationFailure:
                OcrStatus = localizationService.GetString("Convert.Status.Failed");
                // A validation failure shows the service's own message key when it has one, else
                // the generic failure text.
                ResultSummary = localizationService.GetString(result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: RunOcrCommand, secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
            // Any other status is shown as a generic failure, and the queue item is failed with
            // that text.
            default:
                OcrStatus = localizationService.GetString("Convert.Status.Failed");
                ResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: RunOcrCommand, secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
        }
    }

    /// <summary>The detected languages (by their row names) and the quality warnings of a run.</summary>
    private string CreateRecognitionNotes(OcrResult result)
    {
        var lines = new List<string>();
        // Each detected code is shown by the matching specific row's name, compared
        // case-insensitively; unknown codes stay as raw codes. For example, "deu" and "DEU" map to
        // one row and appear once.
        var detectedNames = result.DetectedLanguageCodes
            .Select(code => Languages.FirstOrDefault(language =>
                language.IsSpecificLanguage && language.TrainedDataCode.Equals(code, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? code)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        if (detectedNames.Length > 0)
        {
            lines.Add(localizationService.Format("Ocr.Result.DetectedLanguages", string.Join(", ", detectedNames)));
        }

        // Warning keys are matched exactly, with an ordinal comparison.
        if (result.QualityWarningKeys.Contains("ocr-auto-language-low-confidence", StringComparer.Ordinal))
        {
            lines.Add(localizationService.GetString("Ocr.Result.AutomaticLanguageLowConfidence"));
        }

        if (result.QualityWarningKeys.Contains("ocr-quality-low-confidence", StringComparer.Ordinal))
        {
            lines.Add(localizationService.GetString("Ocr.Result.LowTextConfidence"));
        }

        // An empty string when there is nothing to report, which the caller then skips.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The first blocking condition (an unusable file before the folder, the language and the page
    /// range), or null when a run can start.
    /// </summary>
    private string? GetBlockingValidationKey()
    {
        if (InputFiles.Count == 0)
        {
            return "Ocr.Validation.SelectInput";
        }

        // The first unusable file decides the message, using its own validation key when it has
        // one.
        if (InputFiles.FirstOrDefault(file => !file.IsValid) is { } invalid)
        {
            return invalid.Item.ValidationMessageKey ?? "Ocr.Validation.UnsupportedInput";
        }

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            return "Validation.ChooseOutputFolder";
        }

        if (SelectedLanguage is null)
        {
            return "Ocr.Validation.SelectLanguage";
        }

        // The all-languages row blocks unless every pinned pack is installed and usable as a
        // candidate.
        if (SelectedLanguage.IsAllLanguages && !IsAutomaticLanguageSelectionReady)
        {
            return "Ocr.Validation.AutomaticLanguagesMissing";
        }

        if (SelectedLanguage.IsSpecificLanguage && !SelectedLanguage.IsInstalled)
        {
            return "Ocr.Validation.MissingLanguage";
        }

        // Each PDF is checked against the range with its page count, or 0 when the count is
        // unknown, and the first error found blocks. With only image inputs this yields null, so
        // the range never blocks.
        return InputFiles
            .Where(file => file.Item.IsPdf)
            .Select(file => PageRangeSpec.Parse(PageRangeText, file.Item.PageCount ?? 0).ValidationMessageKey)
            .FirstOrDefault(key => key is not null);
    }

    private void RefreshOcrState()
    {
        var blockingKey = GetBlockingValidationKey();
        // Null means nothing blocks, and the ready text is shown.
        ValidationMessage = localizationService.GetString(blockingKey ?? "Ocr.Validation.Ready");
        OnPropertyChanged(nameof(HasInputFiles));
        OnPropertyChanged(nameof(IsAutomaticLanguageSelectionReady));
        // Commands are refreshed by hand because their CanExecute depends on the list and the
        // selection, which the property attributes do not cover.
        RunOcrCommand.NotifyCanExecuteChanged();
        RemoveFileCommand.NotifyCanExecuteChanged();
        RemoveSelectedCommand.NotifyCanExecuteChanged();
        ClearListCommand.NotifyCanExecuteChanged();
        InstallSelectedLanguageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// GetBlockingValidationKey runs again here, so the run command and ValidationMessage always
    /// agree.
    /// </summary>
    private bool CanRunOcr() => CanEditWorkflow && GetBlockingValidationKey() is null;

    /// <summary>
    /// Rejects rows that are no longer listed.
    /// </summary>
    private bool CanRemoveFile(OcrInputFileViewModel? file) => CanEditWorkflow && file is not null && InputFiles.Contains(file);

    private bool CanRemoveSelected() => CanEditWorkflow && InputFiles.Any(file => file.IsSelected);

    private bool CanClearList() => CanEditWorkflow && InputFiles.Count > 0;

    private bool CanInstallSelectedLanguage() => CanEditWorkflow && (SelectedLanguage?.CanInstall ?? false);

    private void OnInputFilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes matter; other row changes are ignored.
        if (e.PropertyName == nameof(OcrInputFileViewModel.IsSelected))
        {
            RemoveSelectedCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Candidates are the installed specific rows with trimmed codes, excluding blank codes, "all",
    /// "auto" and any code containing '+', with duplicates removed case-insensitively.
    /// IsAutomaticLanguageSelectionReady compares this count with the row total, so three installed
    /// packs whose codes differ only by case give 2, not 3, and block automatic detection.
    /// </summary>
    private IReadOnlyList<string> GetAutomaticCandidateLanguageCodes() =>
        Languages
            .Where(language => language.IsSpecificLanguage && language.IsInstalled)
            .Select(language => language.TrainedDataCode.Trim())
            .Where(code => !string.IsNullOrWhiteSpace(code)
                && !string.Equals(code, "all", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(code, "auto", StringComparison.OrdinalIgnoreCase)
                && !code.Contains('+', StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Lists the packs again and keeps the selection: the preferred code when given, else the
    /// current row's code, else the "all languages" row. A failure to list is logged and leaves the
    /// rows as they were.
    /// </summary>
    private async Task ReloadLanguagesSafelyAsync(string? preferredCode = null)
    {
        try
        {
            // Packs with blank, "all" or "auto" codes are left out, so they are neither rows nor
            // counted in the all-languages totals.
            var packs = (await ocrLanguagePackService.GetLanguagePacksAsync())
                .Where(pack => !string.IsNullOrWhiteSpace(pack.TrainedDataCode)
                    && !string.Equals(pack.TrainedDataCode, "all", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(pack.TrainedDataCode, "auto", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // The preference is read before the rows are replaced, since the current selection
            // belongs to the old rows.
            var preferred = preferredCode ?? (SelectedLanguage?.IsSpecificLanguage == true ? SelectedLanguage.TrainedDataCode : null);
            Languages.Clear();
            // The all-languages row is always first and gets the installed count, the pack total
            // and the summed expected size of the missing packs.
            Languages.Add(OcrLanguagePackViewModel.CreateAllLanguages(
                localizationService,
                packs.Count(pack => pack.IsInstalled),
                packs.Length,
                packs.Where(pack => !pack.IsInstalled).Sum(pack => pack.ExpectedSize)));
            foreach (var pack in packs)
            {
                Languages.Add(new OcrLanguagePackViewModel(pack, localizationService));
            }

            // Languages[0] always exists, because the all-languages row was just added. The new
            // row is a new instance, so the change hook re-runs validation.
            SelectedLanguage = Languages.FirstOrDefault(language =>
                    preferred is not null && language.IsSpecificLanguage && string.Equals(language.TrainedDataCode, preferred, StringComparison.OrdinalIgnoreCase))
                ?? Languages[0];
        }
        catch (Exception exception)
        {
            // The rows are left as they were when the listing fails.
            await LogAsync("OCR languages could not be listed for the OCR page.", exception);
        }
    }

    /// <summary>
    /// Another page (settings) changed a pack: list them again on the page's thread. The page's own
    /// installs list them when they end.
    /// </summary>
    private void OnLanguagePacksChanged(object? sender, EventArgs e)
    {
        // During this page's own install the reload is skipped.
        if (IsLanguageBusy)
        {
            return;
        }

        // With no captured context, or when already on it, the reload starts directly. The
        // discarded task does not fault, because the reload catches its errors.
        if (uiContext is null || SynchronizationContext.Current == uiContext)
        {
            _ = ReloadLanguagesSafelyAsync();
            return;
        }

        // From another thread, the reload is posted to the captured context so the collections
        // change on the page's thread.
        uiContext.Post(_ => _ = ReloadLanguagesSafelyAsync(), null);
    }

    private async Task LogAsync(string message, Exception exception)
    {
        try
        {
            // Any logger error is swallowed, so logging cannot throw out of the install or reload
            // paths that call it.
            await logger.WriteAsync(AppLogLevel.Error, message, exception);
        }
        catch
        {
        }
    }
}
