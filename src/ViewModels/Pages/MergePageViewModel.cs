/*
 * Runs the page that merges several files into one: it holds the ordered input list, the output
 * folder and name, and hands a merge request to the merge service while mirroring the run in the
 * shared batch queue. Files picked in the dialog, dropped or shared all go through
 * ImportPathsAsync, which asks the duplicate guard, calls the import service and appends one view
 * model per imported item. Any change to the list or output calls RefreshMergeState, which
 * re-raises the computed properties and re-evaluates command CanExecute. MergeAsync snapshots the
 * request, confirms replacement, enqueues the job, sets IsMerging to lock editing, and hands the
 * service's outcome to ApplyMergeResult. IsMerging is the shared lock, and it is always cleared in
 * MergeAsync's finally block.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;
using System.Text.RegularExpressions;

namespace BraroFen.ViewModels.Pages;

public sealed partial class MergePageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    private readonly ILocalizationService localizationService;
    private readonly IFileImportService fileImportService;
    private readonly IDialogService dialogService;
    private readonly IPdfMergeService mergeService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IBatchQueueService batchQueueService;
    /// <summary>
    /// May be null: the default output name then uses a fixed timestamp pattern, and the duplicate
    /// and replacement guards receive null.
    /// </summary>
    private readonly ISettingsService? settingsService;
    /// <summary>
    /// Non-null only while a merge runs. MergeAsync creates it, CancelMerge or the queue's cancel
    /// callback cancels it, and the finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? mergeCancellation;

    /// <summary>
    /// The single lock for the page: changing it raises CanEditWorkflow and re-evaluates every
    /// command, so editing buttons disable when a run starts and re-enable in MergeAsync's finally
    /// block.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditWorkflow))]
    [NotifyCanExecuteChangedFor(nameof(MergeCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelMergeCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddPdfsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseOutputFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearListCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveFileUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveFileDownCommand))]
    [NotifyCanExecuteChangedFor(nameof(NaturalSortCommand))]
    private bool isMerging;

    /// <summary>
    /// Starts from DefaultOutputFolderResolver. A change re-raises the planned path, the folder
    /// display and the output next-step texts, and re-checks whether Merge can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MergeCommand))]
    [NotifyPropertyChangedFor(nameof(PlannedOutputPath))]
    [NotifyPropertyChangedFor(nameof(PlannedOutputPathDisplay))]
    [NotifyPropertyChangedFor(nameof(OutputFolderDisplay))]
    [NotifyPropertyChangedFor(nameof(OutputNextStepTitle))]
    [NotifyPropertyChangedFor(nameof(OutputNextStepDetail))]
    private string outputFolder = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlannedOutputPath))]
    [NotifyPropertyChangedFor(nameof(PlannedOutputPathDisplay))]
    [NotifyPropertyChangedFor(nameof(OutputNextStepTitle))]
    [NotifyPropertyChangedFor(nameof(OutputNextStepDetail))]
    [NotifyCanExecuteChangedFor(nameof(MergeCommand))]
    private string outputFileName;

    /// <summary>
    /// Percent from 0 to 100. During a run it only grows, because the progress callback keeps the
    /// larger value, and it is set to 100 on success.
    /// </summary>
    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private string mergeStatus;

    [ObservableProperty]
    private string resultSummary;

    /// <summary>
    /// Copied into the merge request as it stands; CanPreserveBookmarks returns false.
    /// </summary>
    [ObservableProperty]
    private bool preserveBookmarks;

    /// <summary>
    /// Every service except localization is optional and falls back to a default concrete
    /// implementation.
    /// </summary>
    public MergePageViewModel(
        ILocalizationService localizationService,
        IFileImportService? fileImportService = null,
        IDialogService? dialogService = null,
        IPdfMergeService? mergeService = null,
        IOutputPlanningService? outputPlanningService = null,
        IBatchQueueService? batchQueueService = null,
        ISettingsService? settingsService = null)
        : base(
            localizationService,
            "Navigation.Merge",
            "Page.Merge.Description",
            "Page.Merge.Empty.Title",
            "Page.Merge.Empty.Description",
            ["Action.AddPdfs", "Action.MergeToNewFile"])
    {
        this.localizationService = localizationService;
        this.fileImportService = fileImportService ?? new FileImportService();
        this.dialogService = dialogService ?? new WpfDialogService();
        this.mergeService = mergeService ?? new PdfMergeService();
        this.outputPlanningService = outputPlanningService ?? new OutputPlanningService();
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.settingsService = settingsService;
        Files = [];
        // The backing fields are assigned directly rather than through the generated properties,
        // so no change notifications or command refreshes fire during construction.
        outputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        var defaultBaseName = localizationService.GetString("Merge.Output.DefaultBaseName");
        // Without settings the name is the localized base name plus " - " plus local time in
        // yyyyMMdd-HHmmss form with a .pdf extension; with settings, the configured naming pattern
        // decides.
        outputFileName = this.settingsService is null
            ? $"{defaultBaseName} - {DateTimeOffset.Now:yyyyMMdd-HHmmss}.pdf"
            : SettingsOutputNameFormatter.FormatPdfName(this.settingsService.Current.DefaultOutputNamingPattern, defaultBaseName, DateTimeOffset.Now);
        mergeStatus = localizationService.GetString("Merge.Status.Ready");
        resultSummary = localizationService.GetString("Merge.Result.Empty");
    }

    /// <summary>
    /// List order is merge order: MergeAsync copies the paths in this order.
    /// </summary>
    public ObservableCollection<ImportedFileViewModel> Files { get; }

    public bool HasFiles => Files.Count > 0;
    public bool CanEditWorkflow => !IsMerging;
    /// <summary>
    /// Needs at least two entries and every entry valid, so one invalid entry blocks the merge.
    /// Example: three valid plus one invalid gives false.
    /// </summary>
    public bool HasMergeReadyFiles => Files.Count(static file => file.IsValid) >= 2 && Files.All(static file => file.IsValid);
    public bool IsInputReadyForNextStep => HasMergeReadyFiles;
    public bool CanPreserveBookmarks => false;
    public string AddPdfsLabel => localizationService.GetString("Action.AddPdfs");
    public string RemoveSelectedLabel => localizationService.GetString("Import.Action.RemoveSelected");
    public string ClearListLabel => localizationService.GetString("Import.Action.ClearList");
    public string NaturalSortLabel => localizationService.GetString("SmartRecipes.Action.NaturalSort");
    public string MoveUpLabel => localizationService.GetString("SmartRecipes.Action.MoveUp");
    public string MoveDownLabel => localizationService.GetString("SmartRecipes.Action.MoveDown");
    public string RemoveLabel => localizationService.GetString("Common.Remove");
    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");
    public string MergeButtonLabel => localizationService.GetString("Merge.Action.Merge");
    public string CancelLabel => localizationService.GetString("Common.Cancel");
    public string InputFilesTitle => localizationService.GetString("Merge.InputFiles.Title");
    public string InputFilesDescription => localizationService.GetString("Merge.InputFiles.Description");
    public string FlowAddFilesTitle => localizationService.GetString("Merge.Flow.AddFiles");
    public string FlowReviewTitle => localizationService.GetString("Merge.Flow.ReviewOrder");
    public string ReviewActionsTitle => localizationService.GetString("Merge.Review.Actions.Title");
    public string ReviewActionsDescription => localizationService.GetString("Merge.Review.Actions.Description");
    public string FlowOutputTitle => localizationService.GetString("Merge.Flow.Output");
    public string FlowOutputDescription => localizationService.GetString("Merge.Output.FlowDescription");
    public string FlowRunTitle => localizationService.GetString("Merge.Flow.Run");
    public string EmptyInputFilesText => localizationService.GetString("Merge.InputFiles.Empty");
    public string DropHint => localizationService.GetString("Merge.DropHint");
    /// <summary>
    /// The checks run in order: any invalid entry gives the attention text, two or more valid gives
    /// ready, and otherwise add-more, which is also what an empty list shows.
    /// </summary>
    public string ImportedNextStepTitle
        => Files.Any(static file => !file.IsValid)
            ? localizationService.GetString("Merge.Imported.NextStep.Attention.Title")
            : Files.Count(static file => file.IsValid) >= 2
                ? localizationService.GetString("Merge.Imported.NextStep.Ready.Title")
                : localizationService.GetString("Merge.Imported.NextStep.AddMore.Title");
    public string ImportedNextStepDetail
        => Files.Any(static file => !file.IsValid)
            ? localizationService.GetString("Merge.Imported.NextStep.Attention.Detail")
            : Files.Count(static file => file.IsValid) >= 2
                ? localizationService.Format("Merge.Imported.NextStep.Ready.Detail", Files.Count(static file => file.IsValid))
                : localizationService.GetString("Merge.Imported.NextStep.AddMore.Detail");
    public string OutputTitle => localizationService.GetString("Merge.Output.Title");
    public string OutputFolderLabel => localizationService.GetString("Merge.Output.Folder");
    public string OutputFolderDisplay
        => string.IsNullOrWhiteSpace(OutputFolder)
            ? localizationService.GetString("Merge.Output.Folder.Empty")
            : PathDisplayFormatter.Shorten(OutputFolder);
    public string OutputFileNameLabel => localizationService.GetString("Merge.Output.FileName");
    public string PlannedOutputLabel => localizationService.GetString("SmartRecipes.OutputLocation.Planned");
    public string PlannedOutputPath => CreatePlannedOutputPath();
    public string PlannedOutputPathDisplay => PathDisplayFormatter.Shorten(PlannedOutputPath);
    /// <summary>
    /// Only the first failing check is shown, in the same order CanMerge tests them: invalid
    /// entries, fewer than two valid, no folder, no file name, then ready.
    /// </summary>
    public string OutputNextStepTitle
        => Files.Any(static file => !file.IsValid)
            ? localizationService.GetString("Merge.Output.NextStep.Attention.Title")
            : Files.Count(static file => file.IsValid) < 2
                ? localizationService.GetString("Merge.Output.NextStep.Locked.Title")
                : string.IsNullOrWhiteSpace(OutputFolder)
                    ? localizationService.GetString("Merge.Output.NextStep.ChooseFolder.Title")
                    : string.IsNullOrWhiteSpace(OutputFileName)
                        ? localizationService.GetString("Merge.Output.NextStep.NameFile.Title")
                        : localizationService.GetString("Merge.Output.NextStep.Ready.Title");
    /// <summary>
    /// Follows the same check order as OutputNextStepTitle, so title and detail always describe the
    /// same step.
    /// </summary>
    public string OutputNextStepDetail
        => Files.Any(static file => !file.IsValid)
            ? localizationService.GetString("Merge.Output.NextStep.Attention.Detail")
            : Files.Count(static file => file.IsValid) < 2
                ? localizationService.GetString("Merge.Output.NextStep.Locked.Detail")
                : string.IsNullOrWhiteSpace(OutputFolder)
                    ? localizationService.Format("Merge.Output.NextStep.ChooseFolder.Detail", Files.Count(static file => file.IsValid))
                    : string.IsNullOrWhiteSpace(OutputFileName)
                        ? localizationService.GetString("Merge.Output.NextStep.NameFile.Detail")
                        : localizationService.GetString("Merge.Output.NextStep.Ready.Detail");
    public string OptionsTitle => localizationService.GetString("Merge.Options.Title");
    public string PreserveBookmarksLabel => localizationService.GetString("Merge.Option.PreserveBookmarks");
    public string PreserveBookmarksUnavailableText => localizationService.GetString("Merge.Option.BookmarksFuture");
    public string SafetyNoteTitle => localizationService.GetString("SmartRecipes.Safety.Title");
    public string SafetyNote => localizationService.GetString("Merge.Safety.Note");
    public string ProgressTitle => localizationService.GetString("Merge.Progress.Title");
    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");
    /// <summary>
    /// The file count and byte total include only valid entries. The page total adds PageCount for
    /// every entry and counts a missing value as 0.
    /// </summary>
    public string TotalsText => localizationService.Format(
        "Merge.InputFiles.Totals",
        Files.Count(static file => file.IsValid),
        Files.Sum(static file => file.Item.PageCount ?? 0),
        FormatFileSize(Files.Where(static file => file.IsValid).Sum(static file => file.Item.FileSize)));

    /// <summary>
    /// Each label getter reads the localization service on every access, so a language change has
    /// to re-raise every one of them here. A new localized property must be added to this list, or
    /// it keeps its old text until something else raises it.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        foreach (var file in Files)
        {
            file.RefreshLocalization();
        }

        OnPropertyChanged(nameof(AddPdfsLabel));
        OnPropertyChanged(nameof(RemoveSelectedLabel));
        OnPropertyChanged(nameof(ClearListLabel));
        OnPropertyChanged(nameof(NaturalSortLabel));
        OnPropertyChanged(nameof(MoveUpLabel));
        OnPropertyChanged(nameof(MoveDownLabel));
        OnPropertyChanged(nameof(RemoveLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(MergeButtonLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(InputFilesTitle));
        OnPropertyChanged(nameof(InputFilesDescription));
        OnPropertyChanged(nameof(FlowAddFilesTitle));
        OnPropertyChanged(nameof(FlowReviewTitle));
        OnPropertyChanged(nameof(ReviewActionsTitle));
        OnPropertyChanged(nameof(ReviewActionsDescription));
        OnPropertyChanged(nameof(FlowOutputTitle));
        OnPropertyChanged(nameof(FlowOutputDescription));
        OnPropertyChanged(nameof(FlowRunTitle));
        OnPropertyChanged(nameof(EmptyInputFilesText));
        OnPropertyChanged(nameof(DropHint));
        OnPropertyChanged(nameof(ImportedNextStepTitle));
        OnPropertyChanged(nameof(ImportedNextStepDetail));
        OnPropertyChanged(nameof(OutputTitle));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(OutputFolderDisplay));
        OnPropertyChanged(nameof(OutputFileNameLabel));
        OnPropertyChanged(nameof(PlannedOutputLabel));
        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
        OnPropertyChanged(nameof(OutputNextStepTitle));
        OnPropertyChanged(nameof(OutputNextStepDetail));
        OnPropertyChanged(nameof(OptionsTitle));
        OnPropertyChanged(nameof(PreserveBookmarksLabel));
        OnPropertyChanged(nameof(PreserveBookmarksUnavailableText));
        OnPropertyChanged(nameof(SafetyNoteTitle));
        OnPropertyChanged(nameof(SafetyNote));
        OnPropertyChanged(nameof(ProgressTitle));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(TotalsText));
    }

    /// <summary>
    /// The picker allows multiple selection. Its result goes straight to ImportPathsAsync, which
    /// handles an empty or cancelled pick.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task AddPdfsAsync()
    {
        var paths = await dialogService.PickFilesAsync(
            new FilePickerRequest(
                localizationService.GetString("Import.Dialog.AddFiles.Title"),
                localizationService.GetString("Import.Dialog.PdfFilter"),
                true));
        await ImportPathsAsync(paths);
    }

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task ChooseOutputFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(
            new FolderPickerRequest(localizationService.GetString("Merge.Output.FolderDialogTitle")));
        // CanEditWorkflow is checked again after the await because IsMerging can change while the
        // dialog is open. A blank or cancelled pick leaves the current folder unchanged.
        if (!CanEditWorkflow || string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        OutputFolder = folder;
        // Setting OutputFolder raises only its own listed properties; this call also re-checks the
        // other commands and TotalsText.
        RefreshMergeState();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelected()
    {
        // ToArray takes a snapshot first, because removing items while enumerating the live Where
        // query would throw InvalidOperationException.
        foreach (var file in Files.Where(static file => file.IsSelected).ToArray())
        {
            Files.Remove(file);
        }

        MergeStatus = localizationService.GetString("Import.Status.RemovedSelected");
        RefreshMergeState();
    }

    [RelayCommand(CanExecute = nameof(CanClearList))]
    private void ClearList()
    {
        // Unlike the single-item removes, clearing also resets the result summary and the workflow
        // result panel.
        Files.Clear();
        MergeStatus = localizationService.GetString("Import.Status.Cleared");
        ResultSummary = localizationService.GetString("Merge.Result.Empty");
        ClearWorkflowResultPresentation();
        RefreshMergeState();
    }

    /// <summary>
    /// A null parameter is ignored; CanRemoveFile also rejects items that are not in the list.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveFile))]
    private void RemoveFile(ImportedFileViewModel? file)
    {
        if (file is null)
        {
            return;
        }

        Files.Remove(file);
        MergeStatus = localizationService.GetString("Import.Status.RemovedSelected");
        RefreshMergeState();
    }

    /// <summary>
    /// Moves the item one place toward the start; MoveFileByOffset ignores it when it is already
    /// first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveFileUp))]
    private void MoveFileUp(ImportedFileViewModel? file) => MoveFileByOffset(file, -1);

    [RelayCommand(CanExecute = nameof(CanMoveFileDown))]
    private void MoveFileDown(ImportedFileViewModel? file) => MoveFileByOffset(file, 1);

    [RelayCommand(CanExecute = nameof(CanNaturalSort))]
    private void NaturalSort()
    {
        // OrderBy is a stable sort, so names that compare equal keep their current relative order.
        // Example: "Part 2" sorts before "Part 10" because the comparer pads the digit runs.
        var ordered = Files
            .OrderBy(static file => file.DisplayName, NaturalFileNameComparer.Instance)
            .ToArray();
        // The list is rebuilt with Clear and Add instead of Move, so bound views get a reset
        // followed by one add per item.
        Files.Clear();
        foreach (var file in ordered)
        {
            Files.Add(file);
        }

        MergeStatus = localizationService.GetString("Merge.Status.NaturalSorted");
        RefreshMergeState();
    }

    [RelayCommand(CanExecute = nameof(CanMerge))]
    private async Task MergeAsync()
    {
        // The paths are copied in list order when the command starts. The collision behavior set
        // here is replaced below with the guard's decision.
        var requestSnapshot = new PdfMergeRequest(
            [.. Files.Select(static file => file.Path)],
            OutputFolder,
            OutputFileName,
            PreserveBookmarks,
            OutputCollisionBehavior.ReplaceExistingConfirmed);
        // The guard is given the path planned with ReplaceExistingConfirmed, which is the exact
        // target the merge will write. If planning throws, the list is empty.
        var overwriteDecision = await new OutputReplacementGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(GetRequestedOutputPaths(requestSnapshot));
        // If the user declines, only the status texts change: nothing is enqueued and IsMerging
        // stays false.
        if (!overwriteDecision.ShouldContinue)
        {
            MergeStatus = localizationService.GetString("Merge.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        var request = requestSnapshot with { CollisionBehavior = overwriteDecision.CollisionBehavior };

        // The queue item is created, started and given a cancel callback before the merge begins.
        // Cancelling from the queue therefore trips the same token as CancelMerge. The
        // null-conditional covers a callback that fires after the token source has been disposed
        // and cleared.
        var queueItem = batchQueueService.Enqueue(request.OutputFileName, request.OutputFolder, request.InputPaths.Count);
        batchQueueService.Start(queueItem.Id);
        mergeCancellation = new CancellationTokenSource();
        batchQueueService.RegisterCancellation(queueItem.Id, () => mergeCancellation?.Cancel());
        // Setting this disables every editing command and enables Cancel through the attributes on
        // isMerging.
        IsMerging = true;
        Progress = 0;
        MergeStatus = localizationService.GetString("Merge.Status.Validating");
        ResultSummary = localizationService.GetString("Merge.Result.Empty");
        ClearWorkflowResultPresentation();

        // Progress<T> posts its callback to the synchronization context captured here, so the
        // property updates run on the thread that started the command. Each report is passed
        // through the gate.
        var progressGate = new OperationProgressGate();
        var progress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
        {
            // Keeps the bar from moving back. Example: a report of 40 followed by one of 30 leaves
            // Progress at 40.
            Progress = Math.Max(Progress, info.PercentComplete);
            var stageText = localizationService.GetString("Merge.Status.Validating");
            // Below 10 percent, only the queue text reads Validating. From 10 on, both the page
            // status and the queue text switch to Merging. Example: 5 stays Validating, 12 becomes
            // Merging. A non-blank info.Message replaces the stage text in the queue only.
            if (info.PercentComplete >= 10)
            {
                stageText = localizationService.GetString("Merge.Status.Merging");
                MergeStatus = stageText;
            }

            batchQueueService.ReportProgress(
                queueItem.Id,
                Progress,
                string.IsNullOrWhiteSpace(info.Message) ? stageText : info.Message,
                isIndeterminate: info.IsIndeterminate);
        }));

        // There is no catch block: whatever MergeAsync does, finally stops the gate, clears
        // IsMerging, disposes the token source and refreshes the commands.
        try
        {
            var result = await mergeService.MergeAsync(request, progress, mergeCancellation.Token);
            // The gate is stopped before the result is applied, and again in finally so that it
            // also stops when MergeAsync throws.
            progressGate.Stop();
            ApplyMergeResult(result, queueItem.Id);
        }
        finally
        {
            progressGate.Stop();
            IsMerging = false;
            mergeCancellation?.Dispose();
            mergeCancellation = null;
            RefreshMergeState();
        }
    }

    /// <summary>
    /// Only requests cancellation. The page and queue update later, when the service returns
    /// UserCancelled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelMerge))]
    private void CancelMerge() => mergeCancellation?.Cancel();

    /// <summary>
    /// Dropped and shared paths take the same route as picked ones, including the merge lock and
    /// the duplicate guard.
    /// </summary>
    public Task ImportDroppedPathsAsync(IEnumerable<string> paths) => ImportPathsAsync(paths);
    public Task ImportSharedPathsAsync(IEnumerable<string> paths) => ImportPathsAsync(paths);

    public Task ImportPathsForTestingAsync(IEnumerable<string> paths) => ImportPathsAsync(paths);

    /// <summary>
    /// Moves to an absolute index, as a drag reorder does. It does nothing while merging, for an
    /// item not in the list, for an out-of-range index, or when the index is unchanged.
    /// </summary>
    public void MoveFile(ImportedFileViewModel file, int newIndex)
    {
        if (!CanEditWorkflow)
        {
            return;
        }

        var currentIndex = Files.IndexOf(file);
        if (currentIndex < 0 || newIndex < 0 || newIndex >= Files.Count || currentIndex == newIndex)
        {
            return;
        }

        Files.Move(currentIndex, newIndex);
        RefreshMergeState();
    }

    private async Task ImportPathsAsync(IEnumerable<string> paths)
    {
        if (!CanEditWorkflow)
        {
            return;
        }

        // Blank entries are dropped first. If none remain, only the status is set and no dialog is
        // shown.
        var pathArray = paths.Where(static path => !string.IsNullOrWhiteSpace(path)).ToArray();
        if (pathArray.Length == 0)
        {
            MergeStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        // The guard compares the new paths with those already listed. If the user declines, the
        // whole import is skipped, not only the duplicates.
        var duplicateDecision = await new DuplicateImportGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(pathArray, Files.Select(static file => file.Path));
        if (!duplicateDecision.ShouldContinue)
        {
            MergeStatus = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        MergeStatus = localizationService.Format("Import.Status.Validating", pathArray.Length);
        // The existing items are passed so the import service can detect duplicates, and its
        // AllowDuplicates flag follows the guard's decision. Invalid items are still added to the
        // list, which blocks Merge until they are removed.
        var importResult = await fileImportService.ImportPathsAsync(pathArray, Files.Select(static file => file.Item),
            allowDuplicates: duplicateDecision.AllowDuplicates);
        foreach (var item in importResult.Items)
        {
            var viewModel = new ImportedFileViewModel(item, localizationService);
            // Lets Remove Selected enable or disable as soon as a checkbox toggles. Toggling a
            // checkbox does not call RefreshMergeState.
            viewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ImportedFileViewModel.IsSelected))
                {
                    RemoveSelectedCommand.NotifyCanExecuteChanged();
                }
            };
            Files.Add(viewModel);
        }

        MergeStatus = localizationService.Format(
            "Import.Status.Imported",
            importResult.ValidCount,
            importResult.InvalidCount,
            importResult.DuplicateCount);
        RefreshMergeState();
    }

    /// <summary>
    /// The same rule as HasMergeReadyFiles, plus no running merge and a non-blank output folder and
    /// file name.
    /// </summary>
    private bool CanMerge()
        => !IsMerging
           && Files.Count(static file => file.IsValid) >= 2
           && Files.All(static file => file.IsValid)
           && !string.IsNullOrWhiteSpace(OutputFolder)
           && !string.IsNullOrWhiteSpace(OutputFileName);

    private bool CanCancelMerge() => IsMerging;

    private bool CanRemoveSelected() => CanEditWorkflow && Files.Any(static file => file.IsSelected);
    private bool CanClearList() => CanEditWorkflow && Files.Count > 0;
    private bool CanRemoveFile(ImportedFileViewModel? file) => CanEditWorkflow && file is not null && Files.Contains(file);
    /// <summary>
    /// IndexOf returns -1 for an item not in the list. The Up check's "&gt; 0" already excludes -1,
    /// while the Down check needs its explicit "&gt;= 0".
    /// </summary>
    private bool CanMoveFileUp(ImportedFileViewModel? file) => CanEditWorkflow && file is not null && Files.IndexOf(file) > 0;
    private bool CanMoveFileDown(ImportedFileViewModel? file) => CanEditWorkflow && file is not null && Files.IndexOf(file) >= 0 && Files.IndexOf(file) < Files.Count - 1;
    private bool CanNaturalSort() => CanEditWorkflow && Files.Count > 1;

    /// <summary>
    /// Applies a relative move. Example: the first item with offset -1 gives newIndex -1 and is
    /// ignored, as is the last item with offset +1.
    /// </summary>
    private void MoveFileByOffset(ImportedFileViewModel? file, int offset)
    {
        if (file is null)
        {
            return;
        }

        var currentIndex = Files.IndexOf(file);
        var newIndex = currentIndex + offset;
        if (currentIndex < 0 || newIndex < 0 || newIndex >= Files.Count)
        {
            return;
        }

        Files.Move(currentIndex, newIndex);
        RefreshMergeState();
    }

    /// <summary>
    /// Turns the service's status into page status text, a result summary, a workflow result panel
    /// and the final state of the queue item.
    /// </summary>
    private void ApplyMergeResult(PdfMergeResult result, Guid queueItemId)
    {
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                Progress = 100;
                MergeStatus = localizationService.GetString("Merge.Status.Completed");
                ResultSummary = localizationService.Format(
                    "Merge.Result.Success",
                    result.OutputPath ?? string.Empty,
                    result.TotalPages,
                    FormatFileSize(result.OriginalTotalSize),
                    FormatFileSize(result.OutputSize),
                    result.Elapsed.TotalSeconds);
                // The success summary is kept in a local so the queue item completes with the same
                // text the page shows.
                var mergeStatus = ResultSummary;
                // On success, Merge is offered as the next action and Clear List as a fresh start.
                // A null OutputPath gives an empty output list both here and in the queue.
                ShowSuccessfulWorkflowResult(
                    ResultSummary,
                    result.OutputPath is null ? [] : [result.OutputPath],
                    $"{FormatFileSize(result.OriginalTotalSize)} → {FormatFileSize(result.OutputSize)}",
                    primaryCommand: MergeCommand,
                    secondaryCommand: ClearListCommand);
                batchQueueService.Complete(
                    queueItemId,
                    mergeStatus,
                    result.OutputPath is null ? [] : [result.OutputPath]);
                break;

            case OperationResultStatus.UserCancelled:
                MergeStatus = localizationService.GetString("Merge.Status.Cancelled");
                ResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(WorkflowPresentationState.Cancelled, ResultSummary, primaryCommand: MergeCommand, secondaryCommand: ClearListCommand);
                batchQueueService.Cancel(queueItemId);
                break;

            case OperationResultStatus.ValidationFailure:
                MergeStatus = localizationService.GetString("Merge.Status.Failed");
                // A validation key from the service is looked up as a localization key. Without
                // one, the generic failure text is used.
                ResultSummary = localizationService.GetString(result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: MergeCommand, secondaryCommand: ClearListCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;

            // Any other status is treated as a failure with the generic failure text.
            default:
                MergeStatus = localizationService.GetString("Merge.Status.Failed");
                ResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: MergeCommand, secondaryCommand: ClearListCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
        }
    }

    /// <summary>
    /// Computed on every read of PlannedOutputPath. It returns localized message text in place of a
    /// path when the folder or name is blank, or when planning throws. The preview plans with
    /// AutoRename, while the path confirmed before merging is planned with
    /// ReplaceExistingConfirmed.
    /// </summary>
    private string CreatePlannedOutputPath()
    {
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            return localizationService.GetString("SmartRecipes.OutputLocation.Empty");
        }

        if (string.IsNullOrWhiteSpace(OutputFileName))
        {
            return localizationService.GetString("Merge.Validation.OutputFileNameRequired");
        }

        try
        {
            return outputPlanningService.CreatePlan(
                OutputFolder,
                OutputFileName,
                Files.Select(static file => file.Path),
                OutputCollisionBehavior.AutoRename).FinalPath;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return localizationService.GetString("SmartRecipes.OutputLocation.Unavailable");
        }
    }

    /// <summary>
    /// Returns one path, or an empty list when planning throws, in which case the replacement guard
    /// is given nothing to confirm.
    /// </summary>
    private IReadOnlyList<string> GetRequestedOutputPaths(PdfMergeRequest request)
    {
        try
        {
            return [outputPlanningService.CreatePlan(
                    request.OutputFolder,
                    request.OutputFileName,
                    request.InputPaths,
                    OutputCollisionBehavior.ReplaceExistingConfirmed).FinalPath];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Must be called after every change to Files, because the computed properties read Files and
    /// the collection's own change events do not raise them. AddPdfs, ChooseOutputFolder and
    /// CancelMerge are left out because they depend only on IsMerging.
    /// </summary>
    private void RefreshMergeState()
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(HasMergeReadyFiles));
        OnPropertyChanged(nameof(IsInputReadyForNextStep));
        OnPropertyChanged(nameof(ImportedNextStepTitle));
        OnPropertyChanged(nameof(ImportedNextStepDetail));
        OnPropertyChanged(nameof(OutputNextStepTitle));
        OnPropertyChanged(nameof(OutputNextStepDetail));
        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(PlannedOutputPathDisplay));
        OnPropertyChanged(nameof(OutputFolderDisplay));
        OnPropertyChanged(nameof(TotalsText));
        MergeCommand.NotifyCanExecuteChanged();
        RemoveSelectedCommand.NotifyCanExecuteChanged();
        ClearListCommand.NotifyCanExecuteChanged();
        RemoveFileCommand.NotifyCanExecuteChanged();
        MoveFileUpCommand.NotifyCanExecuteChanged();
        MoveFileDownCommand.NotifyCanExecuteChanged();
        NaturalSortCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Uses 1024-byte units with at most one decimal. Examples: 1023 gives "1023 B", 1536 gives
    /// "1.5 KB", 5242880 gives "5 MB". MB is the largest unit, so 2 GiB shows as "2048 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var kb = bytes / 1024d;
        if (kb < 1024)
        {
            return $"{kb:0.#} KB";
        }

        return $"{kb / 1024d:0.#} MB";
    }

    /// <summary>
    /// Sorts digit runs by numeric value: each run is left-padded with zeros to 12 digits, then the
    /// strings are compared ordinally, ignoring case. Example: "file2" becomes "file000000000002"
    /// and sorts before "file000000000010". Runs longer than 12 digits are not padded or cut, so
    /// they compare as plain text.
    /// </summary>
    private sealed class NaturalFileNameComparer : IComparer<string>
    {
        public static NaturalFileNameComparer Instance { get; } = new();

        /// <summary>
        /// A null name is treated as an empty string, so it sorts first.
        /// </summary>
        public int Compare(string? x, string? y)
            => string.Compare(Normalize(x ?? string.Empty), Normalize(y ?? string.Empty), StringComparison.OrdinalIgnoreCase);

        private static string Normalize(string value)
            => Regex.Replace(value, @"\d+", static match => match.Value.PadLeft(12, '0'));
    }
}
