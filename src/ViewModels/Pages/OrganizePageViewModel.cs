/*
 * Drives a page organizer for one PDF. A user opens or drops a file, each page becomes an editable
 * plan item in Pages, and the user reorders, rotates, deletes or selects pages before exporting
 * the whole plan or extracting only the selected pages to a new file. Each edit first pushes a
 * snapshot of the page list onto an undo stack, then renumbers DisplayOrder and calls
 * RefreshOrganizeState, which recomputes the validation text and re-raises derived properties and
 * command availability. Exports run through the organize service with progress, cancellation and a
 * one-item batch queue entry, and the result is mapped onto status text and the result
 * presentation. Thumbnails load one page at a time in the background and are cancelled whenever
 * the page list is replaced.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class OrganizePageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly IPdfFileValidationService validationService;
    private readonly IPdfRenderService renderService;
    private readonly IPdfOrganizeService organizeService;
    private readonly IOutputPlanningService outputPlanningService;
    private readonly IBatchQueueService batchQueueService;
    private readonly ISettingsService? settingsService;
    /// <summary>
    /// Each entry is a full copy of the page list taken just before an edit, with the newest on
    /// top. It is cleared when a new source opens or the workflow resets, so every snapshot refers
    /// to the current sourcePath.
    /// </summary>
    private readonly Stack<IReadOnlyList<PageSnapshot>> undoStack = new();
    /// <summary>
    /// Token for the background thumbnail loop. At most one loop is tracked, and it is cancelled
    /// and replaced before a new loop starts.
    /// </summary>
    private CancellationTokenSource? thumbnailCancellation;
    /// <summary>
    /// Non-null only while an export or extraction runs. Both CancelOperation and the batch queue's
    /// cancel callback signal it.
    /// </summary>
    private CancellationTokenSource? operationCancellation;
    /// <summary>
    /// Path of the loaded PDF, or empty when none is loaded. Undo rebuilds its restored pages
    /// against this path.
    /// </summary>
    private string sourcePath = string.Empty;

    /// <summary>
    /// Assigning a source re-raises HasSourceFile, the source summary and readiness, and re-checks
    /// whether ClearSource can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceFile), nameof(SourceFileSummary), nameof(IsInputReadyForNextStep))]
    [NotifyCanExecuteChangedFor(nameof(ClearSourceCommand))]
    private PdfFileItem? sourceFile;

    /// <summary>
    /// Changing this flag re-evaluates every edit, export and cancel command. As a result, no edit
    /// can start during an operation, and Cancel is enabled only while one runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportOrganizedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveSelectedEarlierCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveSelectedLaterCommand))]
    [NotifyCanExecuteChangedFor(nameof(RotateSelectedLeftCommand))]
    [NotifyCanExecuteChangedFor(nameof(RotateSelectedRightCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSourceCommand))]
    private bool isBusy;

    /// <summary>
    /// An empty folder disables export and extraction, and makes PlannedOutputPath show the
    /// empty-location text instead of a path.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportOrganizedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractSelectedCommand))]
    [NotifyPropertyChangedFor(nameof(PlannedOutputPath))]
    private string outputFolder = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportOrganizedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractSelectedCommand))]
    [NotifyPropertyChangedFor(nameof(PlannedOutputPath))]
    private string outputFileName;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private string organizeStatus;

    [ObservableProperty]
    private string resultSummary;

    [ObservableProperty]
    private string validationMessage;

    /// <summary>
    /// Every service except localization is optional, and a null argument falls back to a default
    /// implementation. Settings is the exception: it stays null, which switches output naming to a
    /// fixed pattern.
    /// </summary>
    public OrganizePageViewModel(
        ILocalizationService localizationService,
        IDialogService? dialogService = null,
        IPdfFileValidationService? validationService = null,
        IPdfRenderService? renderService = null,
        IPdfOrganizeService? organizeService = null,
        IOutputPlanningService? outputPlanningService = null,
        IBatchQueueService? batchQueueService = null,
        ISettingsService? settingsService = null)
        : base(
            localizationService,
            "Navigation.Organize",
            "Page.Organize.Description",
            "Page.Organize.Empty.Title",
            "Page.Organize.Empty.Description",
            new[] { "Action.AddPdf", "Action.SaveOrganizedCopy" })
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService ?? new WpfDialogService();
        this.validationService = validationService ?? new PdfFileValidationService();
        this.renderService = renderService ?? new WindowsPdfRenderService();
        this.organizeService = organizeService ?? new PdfOrganizeService();
        this.outputPlanningService = outputPlanningService ?? new OutputPlanningService();
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.settingsService = settingsService;

        Pages = new ObservableCollection<OrganizePagePlanItemViewModel>();
        outputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        var defaultBase = localizationService.GetString("Organize.Output.DefaultBaseName");
        // Without settings, the name is the localized default base, " - ", a yyyyMMdd-HHmmss
        // timestamp and ".pdf". With settings, the configured naming pattern formats the base name
        // and the current time instead.
        outputFileName = this.settingsService is null
            ? $"{defaultBase} - {DateTimeOffset.Now:yyyyMMdd-HHmmss}.pdf"
            : SettingsOutputNameFormatter.FormatPdfName(this.settingsService.Current.DefaultOutputNamingPattern, defaultBase, DateTimeOffset.Now);
        organizeStatus = localizationService.GetString("Organize.Status.Ready");
        resultSummary = localizationService.GetString("Organize.Result.Empty");
        // Starts in the same no-source text that RefreshValidationMessage would produce before any
        // file is loaded.
        validationMessage = localizationService.GetString("Organize.Validation.NoSource");
    }

    public ObservableCollection<OrganizePagePlanItemViewModel> Pages { get; }

    public bool HasSourceFile => SourceFile is not null;

    /// <summary>
    /// True only when the loaded file passed validation and at least one page remains in the plan.
    /// </summary>
    public bool IsInputReadyForNextStep => SourceFile?.IsValid == true && HasPages;

    public bool HasPages => Pages.Count > 0;

    /// <summary>
    /// HasSelection and SelectedCount scan Pages on every read. They are re-raised by
    /// RefreshSelectionState whenever any page's IsSelected changes.
    /// </summary>
    public bool HasSelection => Pages.Any(page => page.IsSelected);

    public bool CanUndo => undoStack.Count > 0;

    public int SelectedCount => Pages.Count(page => page.IsSelected);

    public string OpenPdfLabel => localizationService.GetString("Organize.Action.OpenPdf");
    public string ClearSourceLabel => localizationService.GetString("Import.Action.RemovePdf");

    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");

    public string MoveEarlierLabel => localizationService.GetString("Organize.Action.MoveEarlier");

    public string MoveLaterLabel => localizationService.GetString("Organize.Action.MoveLater");

    public string RotateLeftLabel => localizationService.GetString("Organize.Action.RotateLeft");

    public string RotateRightLabel => localizationService.GetString("Organize.Action.RotateRight");

    public string DeleteSelectedLabel => localizationService.GetString("Organize.Action.DeleteSelected");

    public string UndoLabel => localizationService.GetString("Organize.Action.Undo");

    /// <summary>
    /// Shows the select-all text when the list is empty or any page is unselected, and the clear
    /// text only when every page is selected. This matches the choice ToggleAllPages makes.
    /// </summary>
    public string PreviewSelectionActionLabel =>
        Pages.Count == 0 || Pages.Any(page => !page.IsSelected)
            ? localizationService.GetString("Split.Preview.SelectAll")
            : localizationService.GetString("Split.Preview.ClearSelection");

    public string ExportLabel => localizationService.GetString("Organize.Action.Export");

    public string ExtractLabel => localizationService.GetString("Organize.Action.ExtractSelected");

    public string CancelLabel => localizationService.GetString("Common.Cancel");

    public string InputTitle => localizationService.GetString("Organize.Input.Title");
    public string InputDescription => localizationService.GetString("Organize.Input.Description");
    public string FlowSourceTitle => localizationService.GetString("Organize.Flow.Source");
    public string FlowPagesTitle => localizationService.GetString("Organize.Flow.Pages");
    public string PageActionsHint => localizationService.GetString("Organize.Actions.Hint");
    public string PreviewGuideTitle => HasPages
        ? localizationService.GetString("Organize.PreviewGuide.Ready.Title")
        : localizationService.GetString("Organize.PreviewGuide.Empty.Title");

    public string PreviewGuideDetail => HasPages
        ? localizationService.Format("Organize.PreviewGuide.Ready.Detail", Pages.Count)
        : localizationService.GetString("Organize.PreviewGuide.Empty.Detail");

    public string PreviewSafetyNote => localizationService.GetString("Organize.Preview.Note");
    public string MoveToolsTitle => localizationService.GetString("Organize.Tools.Move");
    public string RotateToolsTitle => localizationService.GetString("Organize.Tools.Rotate");
    public string SelectionToolsTitle => localizationService.GetString("Organize.Tools.Selection");
    public string FlowOutputTitle => localizationService.GetString("Organize.Flow.Output");
    public string FlowRunTitle => localizationService.GetString("Organize.Flow.Run");
    public string DropHint => localizationService.GetString("Organize.DropHint");

    public string OutputTitle => localizationService.GetString("Organize.Output.Title");
    public string OutputFolderLabel => localizationService.GetString("Merge.Output.Folder");

    public string OutputFileNameLabel => localizationService.GetString("Merge.Output.FileName");

    public string PlannedOutputLabel => localizationService.GetString("SmartRecipes.OutputLocation.Planned");

    public string PlannedOutputPath => CreatePlannedOutputPath();

    public string SafetyNoteTitle => localizationService.GetString("SmartRecipes.Safety.Title");

    public string SafetyNote => localizationService.GetString("Organize.Safety.Note");

    public string ProgressTitle => localizationService.GetString("Organize.Progress.Title");
    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");

    public string EmptyGridText => localizationService.GetString("Organize.Grid.Empty");
    /// <summary>
    /// With exactly one page, the singular text receives only the selected count. Otherwise both
    /// the total page count and the selected count are passed.
    /// </summary>
    public string SelectionSummary => SourceFile is null
        ? localizationService.GetString("Organize.Selection.EmptyHint")
        : Pages.Count == 1
            ? localizationService.Format("Organize.Selection.Summary.Singular", SelectedCount)
            : localizationService.Format("Organize.Selection.Summary", Pages.Count, SelectedCount);
    /// <summary>
    /// A missing page count is shown as 0, and the file size is formatted by FormatFileSize.
    /// </summary>
    public string SourceFileSummary => SourceFile is null
        ? localizationService.GetString("Organize.Source.None")
        : localizationService.Format(
            "Organize.Source.Summary",
            SourceFile.DisplayName,
            SourceFile.PageCount ?? 0,
            FormatFileSize(SourceFile.FileSize));

    /// <summary>
    /// Re-raises change notifications for every localized label so bindings re-read them in the new
    /// language, and asks each page to refresh its own text. ValidationMessage is a stored string
    /// rather than a computed one, so it is rebuilt explicitly at the end.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        foreach (var page in Pages)
        {
            page.RefreshLocalization();
        }

        OnPropertyChanged(nameof(OpenPdfLabel));
        OnPropertyChanged(nameof(ClearSourceLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(MoveEarlierLabel));
        OnPropertyChanged(nameof(MoveLaterLabel));
        OnPropertyChanged(nameof(RotateLeftLabel));
        OnPropertyChanged(nameof(RotateRightLabel));
        OnPropertyChanged(nameof(DeleteSelectedLabel));
        OnPropertyChanged(nameof(UndoLabel));
        OnPropertyChanged(nameof(PreviewSelectionActionLabel));
        OnPropertyChanged(nameof(ExportLabel));
        OnPropertyChanged(nameof(ExtractLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(InputTitle));
        OnPropertyChanged(nameof(InputDescription));
        OnPropertyChanged(nameof(FlowSourceTitle));
        OnPropertyChanged(nameof(FlowPagesTitle));
        OnPropertyChanged(nameof(PageActionsHint));
        OnPropertyChanged(nameof(PreviewGuideTitle));
        OnPropertyChanged(nameof(PreviewGuideDetail));
        OnPropertyChanged(nameof(PreviewSafetyNote));
        OnPropertyChanged(nameof(MoveToolsTitle));
        OnPropertyChanged(nameof(RotateToolsTitle));
        OnPropertyChanged(nameof(SelectionToolsTitle));
        OnPropertyChanged(nameof(FlowOutputTitle));
        OnPropertyChanged(nameof(FlowRunTitle));
        OnPropertyChanged(nameof(DropHint));
        OnPropertyChanged(nameof(EmptyGridText));
        OnPropertyChanged(nameof(OutputTitle));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(OutputFileNameLabel));
        OnPropertyChanged(nameof(PlannedOutputLabel));
        OnPropertyChanged(nameof(PlannedOutputPath));
        OnPropertyChanged(nameof(SafetyNoteTitle));
        OnPropertyChanged(nameof(SafetyNote));
        OnPropertyChanged(nameof(ProgressTitle));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(SourceFileSummary));
        ValidationMessage = RefreshValidationMessage();
    }

    [RelayCommand]
    private async Task OpenPdfAsync()
    {
        var selected = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("Import.Dialog.AddFiles.Title"),
            localizationService.GetString("Import.Dialog.PdfFilter")));
        // Only the first picked file is used. A cancelled or empty pick gives a null or blank
        // path, and nothing happens.
        var path = selected.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(path))
        {
            await OpenPdfPathAsync(path);
        }
    }

    [RelayCommand]
    private async Task ChooseOutputFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(localizationService.GetString("Organize.Output.FolderDialogTitle")));
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // Setting the folder triggers the planned-path notification; RefreshOrganizeState then
        // updates validation and export availability.
        OutputFolder = folder;
        RefreshOrganizeState();
    }

    [RelayCommand]
    private void ResetWorkflow()
    {
        CancelThumbnailLoading();
        renderService.ClearDocument(sourcePath);
        foreach (var existingPage in Pages)
        {
            existingPage.PropertyChanged -= OnPagePropertyChanged;
        }

        Pages.Clear();
        undoStack.Clear();
        sourcePath = string.Empty;
        SourceFile = null;
        Progress = 0;
        OrganizeStatus = localizationService.GetString("Organize.Status.Ready");
        ResultSummary = localizationService.GetString("Organize.Result.Empty");
        ClearWorkflowResultPresentation();
        RefreshOrganizeState();
    }

    [RelayCommand(CanExecute = nameof(CanClearSource))]
    private void ClearSource() => ResetWorkflow();

    /// <summary>
    /// Shifts each selected page one slot earlier while keeping a run of selected pages together.
    /// Scanning upward matters: for [A, B*, C*, D], index 1 moves B above A to give [B, A, C, D],
    /// then index 2 sees C selected after an unselected A and gives [B, C, A, D]. A selected page
    /// already at the top, or behind a selected page that cannot move, stays put, so [A*, B*, C] is
    /// unchanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveSelectedEarlier))]
    private void MoveSelectedEarlier()
    {
        PushUndo();
        for (var index = 1; index < Pages.Count; index++)
        {
            var page = Pages[index];
            var previous = Pages[index - 1];
            if (page.IsSelected && !previous.IsSelected)
            {
                Pages.Move(index, index - 1);
            }
        }

        RefreshPageOrder();
        OrganizeStatus = localizationService.GetString("Organize.Status.PlanUpdated");
        RefreshOrganizeState();
    }

    /// <summary>
    /// Mirror of MoveSelectedEarlier, scanning from the second-to-last index downward so a selected
    /// block moves as one. For example, [A*, B*, C] becomes [A*, C, B*] at index 1 and then [C, A*,
    /// B*] at index 0.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveSelectedLater))]
    private void MoveSelectedLater()
    {
        PushUndo();
        for (var index = Pages.Count - 2; index >= 0; index--)
        {
            var page = Pages[index];
            var next = Pages[index + 1];
            if (page.IsSelected && !next.IsSelected)
            {
                Pages.Move(index, index + 1);
            }
        }

        RefreshPageOrder();
        OrganizeStatus = localizationService.GetString("Organize.Status.PlanUpdated");
        RefreshOrganizeState();
    }

    /// <summary>
    /// Left passes -90 degrees and right passes +90. How a page accumulates rotation is decided by
    /// its RotateBy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditSelection))]
    private void RotateSelectedLeft() => RotateSelected(-90);

    [RelayCommand(CanExecute = nameof(CanEditSelection))]
    private void RotateSelectedRight() => RotateSelected(90);

    [RelayCommand(CanExecute = nameof(CanEditSelection))]
    private void DeleteSelected()
    {
        PushUndo();
        // The selected pages are copied to an array first, because removing from Pages while
        // enumerating the live Where query would throw. Each removed page is also unsubscribed
        // from selection tracking.
        foreach (var page in Pages.Where(page => page.IsSelected).ToArray())
        {
            page.PropertyChanged -= OnPagePropertyChanged;
            Pages.Remove(page);
        }

        // Remaining pages are renumbered so DisplayOrder stays 1 through Count with no gaps.
        RefreshPageOrder();
        OrganizeStatus = localizationService.GetString("Organize.Status.PlanUpdated");
        RefreshOrganizeState();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        if (undoStack.Count == 0)
        {
            return;
        }

        RestoreSnapshot(undoStack.Pop());
        OrganizeStatus = localizationService.GetString("Organize.Status.Undone");
        RefreshOrganizeState();
        StartThumbnailLoading();
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportOrganizedAsync()
    {
        // Export sends every page in its current order; extraction below sends only the selected
        // pages, still in list order.
        await RunOrganizeOperationAsync(PdfOrganizeOperationKind.ExportOrganized, Pages.ToArray());
    }

    [RelayCommand(CanExecute = nameof(CanExtractSelected))]
    private async Task ExtractSelectedAsync()
    {
        await RunOrganizeOperationAsync(PdfOrganizeOperationKind.ExtractSelected, Pages.Where(page => page.IsSelected).ToArray());
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // Only signals the token. Busy state and cleanup happen in the finally block of
        // RunOrganizeOperationAsync once ExportAsync returns or throws.
        operationCancellation?.Cancel();
    }

    /// <summary>
    /// Selects every page when at least one is unselected; otherwise clears all selections. Each
    /// IsSelected change can also reach OnPagePropertyChanged, and the final RefreshSelectionState
    /// updates derived state once more after the loop.
    /// </summary>
    [RelayCommand]
    private void ToggleAllPages()
    {
        if (Pages.Count == 0)
        {
            return;
        }

        var selectAll = Pages.Any(page => !page.IsSelected);
        foreach (var page in Pages)
        {
            page.IsSelected = selectAll;
        }

        RefreshSelectionState();
    }

    public async Task OpenDroppedPathsAsync(IEnumerable<string> paths)
    {
        // Only the first non-blank path that exists on disk is opened, and the rest are ignored,
        // since the page works on a single source.
        var path = paths.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate));
        if (path is null)
        {
            OrganizeStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        await OpenPdfPathAsync(path);
    }

    public Task ImportSharedPathsAsync(IEnumerable<string> paths) => OpenDroppedPathsAsync(paths);

    /// <summary>
    /// Uses the same load path without starting background thumbnail rendering.
    /// </summary>
    public Task OpenPdfPathForTestingAsync(string path) => OpenPdfPathAsync(path, loadThumbnails: false);

    /// <summary>
    /// Moves one page to an absolute index. An unknown page, an out-of-range target or a no-op move
    /// returns before PushUndo, so it leaves no undo entry. For example, with four pages, moving
    /// the page at 3 to 0 turns [A, B, C, D] into [D, A, B, C] and renumbers display orders to
    /// 1..4.
    /// </summary>
    public void MovePage(OrganizePagePlanItemViewModel page, int newIndex)
    {
        var oldIndex = Pages.IndexOf(page);
        if (oldIndex < 0 || newIndex < 0 || newIndex >= Pages.Count || oldIndex == newIndex)
        {
            return;
        }

        PushUndo();
        Pages.Move(oldIndex, newIndex);
        RefreshPageOrder();
        OrganizeStatus = localizationService.GetString("Organize.Status.PlanUpdated");
        RefreshOrganizeState();
    }

    private async Task OpenPdfPathAsync(string path, bool loadThumbnails = true)
    {
        if (!File.Exists(path))
        {
            OrganizeStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        // The duplicate guard compares the new path with the currently loaded source, if any, and
        // decides whether loading continues.
        var duplicateGuard = new DuplicateImportGuard(localizationService, dialogService, settingsService);
        var duplicateDecision = await duplicateGuard.ConfirmIfNeededAsync(
            new[] { path },
            string.IsNullOrWhiteSpace(sourcePath) ? Array.Empty<string>() : new[] { sourcePath });
        if (!duplicateDecision.ShouldContinue)
        {
            OrganizeStatus = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        // The previous document is discarded before validation, so a failed validation leaves the
        // page with no source rather than the old one.
        CancelThumbnailLoading();
        renderService.ClearDocument(sourcePath);
        Pages.Clear();
        undoStack.Clear();
        sourcePath = string.Empty;
        SourceFile = null;
        Progress = 0;
        OrganizeStatus = localizationService.GetString("Organize.Status.Validating");
        ResultSummary = localizationService.GetString("Organize.Result.Empty");

        var file = await validationService.ValidateAsync(path);
        // A file that validates but reports no page count is also rejected, because pages are
        // built from that count.
        if (!file.IsValid || file.PageCount is null)
        {
            OrganizeStatus = localizationService.GetString("Organize.Status.Failed");
            // RefreshOrganizeState rewrites ValidationMessage to the no-source text, so the
            // specific error must be assigned after it or it would be lost.
            RefreshOrganizeState();
            ValidationMessage = localizationService.GetString(file.ValidationMessageKey);
            return;
        }

        sourcePath = file.Path;
        SourceFile = file;
        // A folder the user already chose is kept, and only an empty folder is filled from the
        // import location. The file name, by contrast, is always regenerated from the new source
        // name.
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            OutputFolder = DefaultOutputFolderResolver.ResolveForImport(settingsService, file.Path);
        }
        OutputFileName = settingsService is null
            ? $"{Path.GetFileNameWithoutExtension(file.Path)} - Taldetix.pdf"
            : SettingsOutputNameFormatter.FormatPdfName(settingsService.Current.DefaultOutputNamingPattern, Path.GetFileNameWithoutExtension(file.Path), DateTimeOffset.Now);

        // Pages get a zero-based source index and a one-based original number. For example, a
        // three-page file yields (0, 1), (1, 2) and (2, 3), all unrotated.
        for (var index = 0; index < file.PageCount.Value; index++)
        {
            AddPageViewModel(new OrganizePagePlanItem(file.Path, index, index + 1, PdfPageRotation.None));
        }

        OrganizeStatus = localizationService.Format("Organize.Status.Loaded", file.DisplayName, file.PageCount.Value);
        RefreshOrganizeState();

        if (loadThumbnails)
        {
            StartThumbnailLoading();
        }
    }

    /// <summary>
    /// Runs one export or extraction end to end. It confirms replacement of the planned output,
    /// registers a one-item batch queue entry whose cancel action signals the operation token, then
    /// awaits the organize service and maps its result.
    /// </summary>
    private async Task RunOrganizeOperationAsync(
        PdfOrganizeOperationKind operationKind,
        IReadOnlyList<OrganizePagePlanItemViewModel> selectedPages)
    {
        if (SourceFile is null)
        {
            ValidationMessage = localizationService.GetString("Organize.Validation.NoSource");
            return;
        }

        // Declining the replacement prompt ends the run here, before any queue entry or busy state
        // is created.
        var outputReplacement = await new OutputReplacementGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(GetRequestedOutputPaths());
        if (!outputReplacement.ShouldContinue)
        {
            OrganizeStatus = localizationService.GetString("Organize.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        var queueTitle = operationKind == PdfOrganizeOperationKind.ExtractSelected
            ? localizationService.GetString("Organize.Queue.ExtractTitle")
            : localizationService.GetString("Organize.Queue.ExportTitle");
        var queueItem = batchQueueService.Enqueue(queueTitle, OutputFolder, 1);
        batchQueueService.Start(queueItem.Id);
        operationCancellation = new CancellationTokenSource();
        batchQueueService.RegisterCancellation(queueItem.Id, () => operationCancellation?.Cancel());
        IsBusy = true;
        Progress = 0;
        OrganizeStatus = localizationService.GetString("Organize.Status.Exporting");
        ResultSummary = localizationService.GetString("Organize.Result.Empty");
        ClearWorkflowResultPresentation();
        var progressGate = new OperationProgressGate();
        // Progress<T> runs its callback on the synchronization context captured when it was
        // created. Math.Max keeps the bar from moving backward when reports arrive out of order;
        // for example, 40 followed by 35 leaves 40. A blank message falls back to the current
        // status text.
        var progress = new Progress<ProgressInfo>(info =>
        {
            progressGate.Apply(() =>
            {
                Progress = Math.Max(Progress, info.PercentComplete);
                batchQueueService.ReportProgress(queueItem.Id, Progress, string.IsNullOrWhiteSpace(info.Message) ? OrganizeStatus : info.Message, info.IsIndeterminate);
            });
        });

        try
        {
            var result = await organizeService.ExportAsync(
                new PdfOrganizeRequest(
                    SourceFile.Path,
                    selectedPages.Select(page => page.ToPlanItem()).ToArray(),
                    OutputFolder,
                    OutputFileName,
                    operationKind,
                    outputReplacement.CollisionBehavior),
                progress,
                operationCancellation.Token);
            // The gate is stopped before the result is applied so late progress reports cannot
            // follow the final values. Stopping again in finally covers the path where ExportAsync
            // throws.
            progressGate.Stop();
            ApplyOrganizeResult(result, queueItem.Id, operationKind);
        }
        finally
        {
            // Runs whether ExportAsync returns or throws, so IsBusy is cleared and the token is
            // disposed and nulled. A later cancel from the queue then finds null and does nothing.
            progressGate.Stop();
            IsBusy = false;
            operationCancellation?.Dispose();
            operationCancellation = null;
            RefreshOrganizeState();
        }
    }

    /// <summary>
    /// Produces the one path the replacement guard should check, planned with
    /// ReplaceExistingConfirmed rather than the AutoRename used for the preview. Planning errors of
    /// the listed kinds yield an empty list, so the guard receives no paths.
    /// </summary>
    private IReadOnlyList<string> GetRequestedOutputPaths()
    {
        if (SourceFile is null)
        {
            return Array.Empty<string>();
        }

        try
        {
            return new[] { outputPlanningService.CreatePlan(OutputFolder, OutputFileName, new[] { SourceFile.Path }, OutputCollisionBehavior.ReplaceExistingConfirmed).FinalPath };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Array.Empty<string>();
        }
    }

    private void RotateSelected(int degrees)
    {
        PushUndo();
        // Rotation leaves the order unchanged, so unlike move and delete no renumbering follows.
        foreach (var page in Pages.Where(candidate => candidate.IsSelected))
        {
            page.RotateBy(degrees);
        }

        OrganizeStatus = localizationService.GetString("Organize.Status.PlanUpdated");
        RefreshOrganizeState();
    }

    /// <summary>
    /// Export needs an idle page, a loaded source, at least one page, and a non-blank folder and
    /// file name. CanExtractSelected adds the need for at least one selected page.
    /// </summary>
    private bool CanExport()
    {
        return !IsBusy && SourceFile is not null && Pages.Count > 0 && !string.IsNullOrWhiteSpace(OutputFolder) && !string.IsNullOrWhiteSpace(OutputFileName);
    }

    private bool CanExtractSelected()
    {
        return CanExport() && HasSelection;
    }

    private bool CanEditSelection()
    {
        return !IsBusy && HasSelection;
    }

    private bool CanCancelOperation()
    {
        return IsBusy;
    }

    private bool CanClearSource()
    {
        return HasSourceFile && !IsBusy;
    }

    private bool CanMoveSelectedEarlier()
    {
        // True only when some selected page has an unselected page right before it, the same test
        // the move loop uses, so the command is off whenever moving would change nothing. Math.Max
        // guards the empty list, where Count - 1 would be -1 and Enumerable.Range would throw.
        return !IsBusy && HasSelection && Enumerable.Range(1, Math.Max(0, Pages.Count - 1)).Any(index => Pages[index].IsSelected && !Pages[index - 1].IsSelected);
    }

    private bool CanMoveSelectedLater()
    {
        // Same test against the page right after each index, over indices 0 through Count - 2.
        return !IsBusy && HasSelection && Enumerable.Range(0, Math.Max(0, Pages.Count - 1)).Any(index => Pages[index].IsSelected && !Pages[index + 1].IsSelected);
    }

    /// <summary>
    /// Maps the service status onto status text, summary, result presentation and the batch queue
    /// entry. Every branch offers the same operation again as the primary command and ResetWorkflow
    /// as the secondary. Only success forces Progress to 100 and completes the queue item with the
    /// output path.
    /// </summary>
    private void ApplyOrganizeResult(PdfOrganizeResult result, Guid queueItemId, PdfOrganizeOperationKind operationKind)
    {
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                Progress = 100;
                OrganizeStatus = localizationService.GetString("Organize.Status.Completed");
                var successKey = operationKind == PdfOrganizeOperationKind.ExtractSelected
                    ? "Organize.Result.ExtractSuccess"
                    : "Organize.Result.ExportSuccess";
                ResultSummary = localizationService.Format(
                    successKey,
                    result.OutputPath ?? string.Empty,
                    result.TotalPages,
                    FormatFileSize(result.OriginalSize),
                    FormatFileSize(result.OutputSize),
                    result.Elapsed.TotalSeconds);
                ShowSuccessfulWorkflowResult(
                    ResultSummary,
                    result.OutputPath is null ? Array.Empty<string>() : new[] { result.OutputPath },
                    $"{FormatFileSize(result.OriginalSize)} → {FormatFileSize(result.OutputSize)}",
                    primaryCommand: operationKind == PdfOrganizeOperationKind.ExtractSelected ? ExtractSelectedCommand : ExportOrganizedCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Complete(queueItemId, ResultSummary, result.OutputPath is null ? Array.Empty<string>() : new[] { result.OutputPath });
                break;
            case OperationResultStatus.UserCancelled:
                OrganizeStatus = localizationService.GetString("Organize.Status.Cancelled");
                ResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(
                    WorkflowPresentationState.Cancelled,
                    ResultSummary,
                    primaryCommand: operationKind == PdfOrganizeOperationKind.ExtractSelected ? ExtractSelectedCommand : ExportOrganizedCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Cancel(queueItemId);
                break;
            case OperationResultStatus.ValidationFailure:
                OrganizeStatus = localizationService.GetString("Organize.Status.Failed");
                // A failure without its own message key falls back to the generic text saying no
                // originals were changed.
                ResultSummary = localizationService.GetString(result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(
                    WorkflowPresentationState.Error,
                    ResultSummary,
                    primaryCommand: operationKind == PdfOrganizeOperationKind.ExtractSelected ? ExtractSelectedCommand : ExportOrganizedCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
            // Any other status is reported as a failure with the generic message, and the queue
            // item is failed.
            default:
                OrganizeStatus = localizationService.GetString("Organize.Status.Failed");
                ResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(
                    WorkflowPresentationState.Error,
                    ResultSummary,
                    primaryCommand: operationKind == PdfOrganizeOperationKind.ExtractSelected ? ExtractSelectedCommand : ExportOrganizedCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
        }
    }

    /// <summary>
    /// Builds the preview path shown to the user. A missing folder or name returns explanatory text
    /// instead of a path, and the plan uses AutoRename. Planning errors return the unavailable text
    /// instead of escaping from the property getter.
    /// </summary>
    private string CreatePlannedOutputPath()
    {
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            return localizationService.GetString("SmartRecipes.OutputLocation.Empty");
        }

        if (string.IsNullOrWhiteSpace(OutputFileName))
        {
            return localizationService.GetString("Organize.Validation.OutputFileNameRequired");
        }

        try
        {
            return outputPlanningService.CreatePlan(
                OutputFolder,
                OutputFileName,
                SourceFile is null ? Array.Empty<string>() : new[] { SourceFile.Path },
                OutputCollisionBehavior.AutoRename).FinalPath;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return localizationService.GetString("SmartRecipes.OutputLocation.Unavailable");
        }
    }

    private void StartThumbnailLoading()
    {
        // Any earlier loop is cancelled first. The new loop is started without awaiting, and its
        // own catch absorbs cancellation, so the discarded task does not fault on cancel.
        CancelThumbnailLoading();
        if (SourceFile is null || Pages.Count == 0)
        {
            return;
        }

        thumbnailCancellation = new CancellationTokenSource();
        _ = LoadThumbnailsProgressivelyAsync(thumbnailCancellation.Token);
    }

    private async Task LoadThumbnailsProgressivelyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The loop walks a copy of Pages, so replacing or reordering the list mid-load does
            // not throw. Task.Yield between pages lets other queued UI work run, and cancellation
            // ends the loop quietly.
            foreach (var page in Pages.ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                await page.LoadThumbnailAsync(cancellationToken);
                await Task.Yield();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelThumbnailLoading()
    {
        // Cancel comes before Dispose so a running loop observes cancellation. Nulling the field
        // makes repeated calls harmless.
        thumbnailCancellation?.Cancel();
        thumbnailCancellation?.Dispose();
        thumbnailCancellation = null;
    }

    private void PushUndo()
    {
        // Copies each page's source index, original number, rotation, selection and thumbnail in
        // current order, so undo can rebuild the exact list.
        undoStack.Push(Pages.Select(PageSnapshot.FromPage).ToArray());
    }

    /// <summary>
    /// Handlers on the outgoing view models are detached before clearing. Pages are recreated
    /// against sourcePath, which is valid because undo history is cleared whenever the source
    /// changes.
    /// </summary>
    private void RestoreSnapshot(IReadOnlyList<PageSnapshot> snapshot)
    {
        foreach (var existingPage in Pages)
        {
            existingPage.PropertyChanged -= OnPagePropertyChanged;
        }

        Pages.Clear();
        foreach (var item in snapshot)
        {
            AddPageViewModel(
                new OrganizePagePlanItem(sourcePath, item.SourcePageIndex, item.OriginalPageNumber, item.Rotation),
                item.IsSelected,
                item.ThumbnailState,
                item.ThumbnailImage);
        }

        RefreshPageOrder();
    }

    private void AddPageViewModel(OrganizePagePlanItem page, bool isSelected = false, PdfThumbnailState thumbnailState = PdfThumbnailState.NotLoaded, ImageSource? thumbnailImage = null)
    {
        // Display order is Pages.Count + 1, computed before the add, so the first page gets 1. The
        // PropertyChanged subscription below is what lets selection changes refresh commands and
        // summaries.
        var viewModel = new OrganizePagePlanItemViewModel(page, Pages.Count + 1, renderService, localizationService)
        {
            IsSelected = isSelected,
            ThumbnailState = thumbnailState,
            ThumbnailImage = thumbnailImage
        };
        viewModel.PropertyChanged += OnPagePropertyChanged;
        Pages.Add(viewModel);
    }

    private void OnPagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsSelected matters here; other page changes, such as thumbnail updates, do not
        // affect selection-driven state.
        if (e.PropertyName != nameof(OrganizePagePlanItemViewModel.IsSelected))
        {
            return;
        }

        RefreshSelectionState();
    }

    private void RefreshPageOrder()
    {
        for (var index = 0; index < Pages.Count; index++)
        {
            // Keeps DisplayOrder one-based and contiguous after any move, delete or restore.
            Pages[index].DisplayOrder = index + 1;
        }
    }

    /// <summary>
    /// A lighter refresh for selection-only changes. It leaves validation and undo alone and
    /// re-checks only the selection-dependent commands, including ExtractSelected.
    /// </summary>
    private void RefreshSelectionState()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(PreviewSelectionActionLabel));
        MoveSelectedEarlierCommand.NotifyCanExecuteChanged();
        MoveSelectedLaterCommand.NotifyCanExecuteChanged();
        RotateSelectedLeftCommand.NotifyCanExecuteChanged();
        RotateSelectedRightCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        ExtractSelectedCommand.NotifyCanExecuteChanged();
    }

    private void RefreshOrganizeState()
    {
        // Full refresh after any change to pages, source or output settings, with
        // ValidationMessage recomputed first.
        ValidationMessage = RefreshValidationMessage();
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(IsInputReadyForNextStep));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(PreviewSelectionActionLabel));
        OnPropertyChanged(nameof(PreviewGuideTitle));
        OnPropertyChanged(nameof(PreviewGuideDetail));
        OnPropertyChanged(nameof(SourceFileSummary));
        OnPropertyChanged(nameof(PlannedOutputPath));
        MoveSelectedEarlierCommand.NotifyCanExecuteChanged();
        MoveSelectedLaterCommand.NotifyCanExecuteChanged();
        RotateSelectedLeftCommand.NotifyCanExecuteChanged();
        RotateSelectedRightCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        ExportOrganizedCommand.NotifyCanExecuteChanged();
        ExtractSelectedCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        ClearSourceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Checks run in a fixed order, and the first unmet requirement wins: source, then pages, then
    /// folder, then file name.
    /// </summary>
    private string RefreshValidationMessage()
    {
        if (SourceFile is null)
        {
            return localizationService.GetString("Organize.Validation.NoSource");
        }

        if (Pages.Count == 0)
        {
            return localizationService.GetString("Organize.Validation.NoPagesToExport");
        }

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            return localizationService.GetString("Validation.ChooseOutputFolder");
        }

        if (string.IsNullOrWhiteSpace(OutputFileName))
        {
            return localizationService.GetString("Organize.Validation.OutputFileNameRequired");
        }

        return localizationService.GetString("Organize.Validation.Ready");
    }

    private static string FormatFileSize(long bytes)
    {
        // Uses 1024-based units with at most one decimal place. For example, 1023 gives "1023 B",
        // 1536 gives "1.5 KB", and 1,572,864 is 1536 KB and so "1.5 MB". Larger sizes stay in MB.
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
    /// Immutable copy of one page's state for the undo stack. The thumbnail image is kept by
    /// reference, so restored pages carry over their thumbnail state and image.
    /// </summary>
    private sealed record PageSnapshot(
        int SourcePageIndex,
        int OriginalPageNumber,
        PdfPageRotation Rotation,
        bool IsSelected,
        PdfThumbnailState ThumbnailState,
        ImageSource? ThumbnailImage)
    {
        public static PageSnapshot FromPage(OrganizePagePlanItemViewModel page)
        {
            return new PageSnapshot(page.SourcePageIndex, page.OriginalPageNumber, page.Rotation, page.IsSelected, page.ThumbnailState, page.ThumbnailImage);
        }
    }
}
