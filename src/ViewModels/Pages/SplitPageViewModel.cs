/*
 * The page that splits one PDF into several files. It opens one validated source (picked, dropped
 * or handed over from the dashboard), offers four ways to divide it (page ranges, every N pages,
 * one file per page, or the pages ticked in the previews) and keeps the planned output files in
 * OutputParts, rebuilt through the split service's CreatePlan after every change. Splitting asks
 * before many files or replacements, mirrors the run in the batch queue, and maps the service's
 * result onto the status texts, the result presentation and the queue entry.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class SplitPageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly IPdfFileValidationService validationService;
    private readonly IPdfRenderService renderService;
    private readonly IPdfSplitService splitService;
    private readonly IBatchQueueService batchQueueService;
    private readonly ISettingsService? settingsService;
    /// <summary>
    /// Token for the background thumbnail loop. StartThumbnailLoading replaces it, and
    /// CancelThumbnailLoading cancels and disposes it; CloseSource also calls
    /// CancelThumbnailLoading.
    /// </summary>
    private CancellationTokenSource? thumbnailCancellation;
    /// <summary>
    /// Exists only while SplitAsync runs; CancelSplit and the queue's cancel hook both signal it.
    /// </summary>
    private CancellationTokenSource? splitCancellation;
    /// <summary>
    /// Set while Select all / Clear selection ticks every preview, so the plan is rebuilt once.
    /// </summary>
    private bool isChangingAllSelections;

    /// <summary>
    /// Holds only a file that passed validation and has a page count, or null while no source is
    /// open. ClearSourceCommand also depends on IsSplitting, so its state is re-checked in
    /// RefreshSplitState too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceFile))]
    [NotifyCanExecuteChangedFor(nameof(ClearSourceCommand))]
    private PdfFileItem? sourceFile;

    /// <summary>
    /// The mode the plan is built for. Its change hook rebuilds the plan, and it starts thumbnail
    /// loading when the new mode is SelectedPages.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRangeMode), nameof(IsEveryNMode), nameof(IsSelectedPagesMode))]
    private SplitModeOptionViewModel selectedModeOption;

    /// <summary>
    /// Read only in ExtractRanges mode, where PageRangeSpec.Parse checks it against the source's
    /// page count. Every edit rebuilds the plan.
    /// </summary>
    [ObservableProperty]
    private string rangeText = string.Empty;

    /// <summary>
    /// Values below 1 block the plan in EveryNPages mode. Other modes ignore this value.
    /// </summary>
    [ObservableProperty]
    private int everyNPages = 1;

    /// <summary>
    /// A blank folder blocks the plan. Opening a PDF fills it only while it is blank, so a folder
    /// the user chose is kept across sources.
    /// </summary>
    [ObservableProperty]
    private string outputFolder = string.Empty;

    /// <summary>
    /// Assigned in the constructor. Whitespace blocks the plan with
    /// Split.Validation.NamingPatternRequired.
    /// </summary>
    [ObservableProperty]
    private string namingPattern;

    /// <summary>
    /// The page's lock: true from queueing until SplitAsync's finally block.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditWorkflow))]
    [NotifyCanExecuteChangedFor(nameof(SplitCommand), nameof(CancelSplitCommand), nameof(OpenPdfCommand), nameof(ChooseOutputFolderCommand), nameof(ClearSourceCommand), nameof(ToggleAllPagesCommand))]
    private bool isSplitting;

    /// <summary>
    /// Percent shown for the current run. During a run it only rises, because the progress callback
    /// keeps the larger of the old and new values.
    /// </summary>
    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private string splitStatus;

    [ObservableProperty]
    private string resultSummary = string.Empty;

    /// <summary>
    /// Set to the first blocking message or the ready message with the part count. After
    /// construction it is written only by RefreshSplitState.
    /// </summary>
    [ObservableProperty]
    private string validationMessage;

    /// <summary>
    /// Only the localization service is required. Each missing service except settings gets a
    /// default implementation. A missing settings service stays null and is passed as null to the
    /// folder resolver and the confirmation guards; the naming pattern then falls back to a fixed
    /// template.
    /// </summary>
    public SplitPageViewModel(
        ILocalizationService localizationService,
        IDialogService? dialogService = null,
        IPdfFileValidationService? validationService = null,
        IPdfRenderService? renderService = null,
        IPdfSplitService? splitService = null,
        IBatchQueueService? batchQueueService = null,
        ISettingsService? settingsService = null)
        : base(
            localizationService,
            "Navigation.Split",
            "Page.Split.Description",
            "Page.Split.Empty.Title",
            "Page.Split.Empty.Description",
            ["Split.Action.OpenPdf", "Split.Action.Split"])
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService ?? new WpfDialogService();
        this.validationService = validationService ?? new PdfFileValidationService();
        this.renderService = renderService ?? new WindowsPdfRenderService();
        // The default split service is given this page's validation service, so both checks use
        // the same instance.
        this.splitService = splitService ?? new PdfSplitService(this.validationService);
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.settingsService = settingsService;

        ModeOptions =
        [
            new(PdfSplitMode.ExtractRanges, "Split.Mode.Ranges", "Split.Mode.Ranges.Description", true, localizationService),
            new(PdfSplitMode.EveryNPages, "Split.Mode.EveryN", "Split.Mode.EveryN.Description", false, localizationService),
            new(PdfSplitMode.SinglePagePdfs, "Split.Mode.SinglePages", "Split.Mode.SinglePages.Description", false, localizationService),
            new(PdfSplitMode.SelectedPages, "Split.Mode.SelectedPages", "Split.Mode.SelectedPages.Description", false, localizationService),
        ];
        PreviewPages = [];
        OutputParts = [];
        // Backing fields are set directly, so no plan is built during construction.
        selectedModeOption = ModeOptions[0];
        // May resolve to a blank folder. In that case the first opened PDF supplies one through
        // ResolveForImport.
        outputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        // With settings, the user's default naming pattern is combined with a part suffix and the
        // .pdf extension. Without settings, the page uses its own {name}/{part} template.
        namingPattern = this.settingsService is null
            ? "{name}-part-{part}.pdf"
            : SettingsOutputNameFormatter.ComposePattern(this.settingsService.Current.DefaultOutputNamingPattern, " - part {part}", ".pdf");
        splitStatus = localizationService.GetString("Convert.Status.Ready");
        validationMessage = localizationService.GetString("Validation.SelectAtLeastOnePdf");
    }

    public IReadOnlyList<SplitModeOptionViewModel> ModeOptions { get; }

    /// <summary>One row per source page; the ticked ones are the parts in SelectedPages mode.</summary>
    public ObservableCollection<SplitPreviewPageViewModel> PreviewPages { get; }

    /// <summary>The files the split would write now, as CreatePlan names them.</summary>
    public ObservableCollection<SplitOutputPartViewModel> OutputParts { get; }

    public bool HasSourceFile => SourceFile is not null;

    public bool HasOutputParts => OutputParts.Count > 0;

    public bool CanEditWorkflow => !IsSplitting;

    public bool IsRangeMode => SelectedModeOption?.Mode == PdfSplitMode.ExtractRanges;

    public bool IsEveryNMode => SelectedModeOption?.Mode == PdfSplitMode.EveryNPages;

    public bool IsSelectedPagesMode => SelectedModeOption?.Mode == PdfSplitMode.SelectedPages;

    public string OpenPdfLabel => localizationService.GetString("Split.Action.OpenPdf");

    public string ClearSourceLabel => localizationService.GetString("Import.Action.RemovePdf");

    public string ModeLabel => localizationService.GetString("Split.Mode.Label");

    public string RangeLabel => localizationService.GetString("Split.Range.Label");

    public string EveryNLabel => localizationService.GetString("Split.EveryN.Label");

    /// <summary>
    /// Matches ToggleAllPages. With no previews or any unticked row, the label offers Select all;
    /// only when every row is ticked does it offer Clear selection. For example, 3 rows with 2
    /// ticked shows Select all.
    /// </summary>
    public string PreviewSelectionActionLabel =>
        PreviewPages.Count == 0 || PreviewPages.Any(page => !page.IsSelected)
            ? localizationService.GetString("Split.Preview.SelectAll")
            : localizationService.GetString("Split.Preview.ClearSelection");

    public string NamingPatternLabel => localizationService.GetString("Split.NamingPattern.Label");

    public string OutputFolderLabel => localizationService.GetString("Merge.Output.Folder");

    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");

    public string PlanTitle => localizationService.GetString("Split.Plan.Title");

    public string SplitLabel => localizationService.GetString("Split.Action.Split");

    public string CancelLabel => localizationService.GetString("Common.Cancel");

    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");

    /// <summary>
    /// Mode options and preview rows translate their own texts. The page then raises change
    /// notifications for its computed labels, since they read the localization service on every
    /// access.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        foreach (var option in ModeOptions)
        {
            option.RefreshLocalization();
        }

        foreach (var page in PreviewPages)
        {
            page.RefreshLocalization();
        }

        OnPropertyChanged(nameof(OpenPdfLabel));
        OnPropertyChanged(nameof(ClearSourceLabel));
        OnPropertyChanged(nameof(ModeLabel));
        OnPropertyChanged(nameof(RangeLabel));
        OnPropertyChanged(nameof(EveryNLabel));
        OnPropertyChanged(nameof(NamingPatternLabel));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(PlanTitle));
        OnPropertyChanged(nameof(SplitLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(ResultTitle));
        // Rebuilding the plan renews the part titles and the validation message too.
        RefreshSplitState();
    }

    /// <summary>
    /// The plan is rebuilt before thumbnails start. StartThumbnailLoading cancels any earlier loop
    /// and only visits rows whose thumbnail is not Ready yet.
    /// </summary>
    partial void OnSelectedModeOptionChanged(SplitModeOptionViewModel value)
    {
        RefreshSplitState();
        if (IsSelectedPagesMode)
        {
            StartThumbnailLoading();
        }
    }

    partial void OnRangeTextChanged(string value) => RefreshSplitState();

    partial void OnEveryNPagesChanged(int value) => RefreshSplitState();

    partial void OnOutputFolderChanged(string value) => RefreshSplitState();

    partial void OnNamingPatternChanged(string value) => RefreshSplitState();

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task OpenPdfAsync()
    {
        var selected = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("Import.Dialog.AddFiles.Title"),
            localizationService.GetString("Import.Dialog.PdfFilter")));
        // Only the first picked path is used. If no path or a blank one comes back, the page is
        // left as it was.
        var path = selected.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(path))
        {
            await OpenPdfPathAsync(path);
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private async Task ChooseOutputFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(
            localizationService.GetString("SmartRecipes.OutputLocation.DialogTitle"),
            string.IsNullOrWhiteSpace(OutputFolder) ? null : OutputFolder));
        // CanEditWorkflow is checked again after the dialog returns, so a folder picked while a
        // split is running is dropped.
        if (CanEditWorkflow && !string.IsNullOrWhiteSpace(folder))
        {
            OutputFolder = folder;
        }
    }

    /// <summary>
    /// Closes the source and its previews; the mode, range, folder and pattern are kept.
    /// </summary>
    [RelayCommand]
    private void ResetWorkflow()
    {
        // Also cancels thumbnail loading and clears progress and the result presentation. The
        // mode, range, folder and pattern stay as they are.
        CloseSource();
        SplitStatus = localizationService.GetString("Convert.Status.Ready");
        // Rebuilding with no source sets the validation message to Validation.SelectAtLeastOnePdf.
        // It also empties OutputParts, which disables SplitCommand.
        RefreshSplitState();
    }

    [RelayCommand(CanExecute = nameof(CanClearSource))]
    private void ClearSource() => ResetWorkflow();

    /// <summary>Ticks every preview, or clears them all when every one is ticked already.</summary>
    [RelayCommand(CanExecute = nameof(CanEditWorkflow))]
    private void ToggleAllPages()
    {
        // For example, 5 rows all ticked gives false, so every row is cleared. One unticked row
        // gives true, so every row is ticked.
        var selectAll = PreviewPages.Any(page => !page.IsSelected);
        // Suppresses the per-row rebuild in OnPreviewPagePropertyChanged. Otherwise N rows would
        // rebuild the plan N times.
        isChangingAllSelections = true;
        try
        {
            foreach (var page in PreviewPages)
            {
                page.IsSelected = selectAll;
            }
        }
        finally
        {
            // Reset in finally so that, even if a setter throws, later single ticks still rebuild
            // the plan.
            isChangingAllSelections = false;
        }

        RefreshSplitState();
    }

    /// <summary>
    /// The exact target names (planned with ReplaceExistingConfirmed) drive the many-files and the
    /// replacement confirmations, in that order; declining either stops before anything is queued.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSplit))]
    private async Task SplitAsync()
    {
        // Taken before any dialog is awaited. The run uses this snapshot with only the collision
        // behavior swapped, so it writes the paths the user confirmed.
        var requestSnapshot = CreateRequest(OutputCollisionBehavior.ReplaceExistingConfirmed);
        // Empty when planning throws. The many-files check then sees a count of 0 and the
        // replacement check sees no paths.
        var outputPaths = GetRequestedOutputPaths(requestSnapshot);
        if (!await new ManyOutputConfirmationGuard(localizationService, dialogService, settingsService).ConfirmIfNeededAsync(outputPaths.Count))
        {
            SplitStatus = localizationService.GetString("Convert.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        var decision = await new OutputReplacementGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(outputPaths);
        if (!decision.ShouldContinue)
        {
            SplitStatus = localizationService.GetString("Convert.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }

        // The replacement guard decides how existing targets are handled for this run.
        var request = requestSnapshot with { CollisionBehavior = decision.CollisionBehavior };
        var queueItem = batchQueueService.Enqueue(localizationService.GetString("Split.Queue.Title"), request.OutputFolder, 1);
        batchQueueService.Start(queueItem.Id);
        // The token is created before the queue hook is registered, so a cancel from the queue
        // reaches this run. The hook uses ?. because the finally block sets the field to null.
        splitCancellation = new CancellationTokenSource();
        batchQueueService.RegisterCancellation(queueItem.Id, () => splitCancellation?.Cancel());
        // Set only after both confirmations, so the page stays editable while the dialogs are
        // open. From here, the attribute re-checks every command that depends on the lock.
        IsSplitting = true;
        Progress = 0;
        SplitStatus = localizationService.GetString("Convert.Status.Validating");
        ResultSummary = string.Empty;
        ClearWorkflowResultPresentation();
        // Progress<T> posts each report to the synchronization context captured here, so a report
        // can still arrive after the service returns. The gate is stopped before the result is
        // applied.
        var progressGate = new OperationProgressGate();
        var progress = new Progress<ProgressInfo>(info => progressGate.Apply(() =>
        {
            // Late or out-of-order reports cannot move the bar back. For example, 40 followed by
            // 35 keeps 40.
            Progress = Math.Max(Progress, info.PercentComplete);
            // The status moves from Validating to Running on the first report above zero. Earlier
            // zero-percent reports leave Validating in place.
            if (info.PercentComplete > 0)
            {
                SplitStatus = localizationService.GetString("Convert.Status.Running");
            }

            // When the service sends no message, the queue shows the page's own status text
            // instead.
            batchQueueService.ReportProgress(queueItem.Id, Progress, string.IsNullOrWhiteSpace(info.Message) ? SplitStatus : info.Message, info.IsIndeterminate);
        }));

        try
        {
            var result = await splitService.SplitAsync(request, progress, splitCancellation.Token);
            // Stopped here before ApplySplitResult. The second Stop in finally covers the path
            // where the service throws.
            progressGate.Stop();
            ApplySplitResult(result, queueItem.Id);
        }
        finally
        {
            progressGate.Stop();
            IsSplitting = false;
            // Disposing and clearing the field turns CancelSplit and the queue's cancel hook into
            // no-ops once the run is over.
            splitCancellation?.Dispose();
            splitCancellation = null;
            // Rebuilds the plan with AutoRename after the run. Through CanSplit this re-enables
            // SplitCommand when parts exist.
            RefreshSplitState();
        }
    }

    /// <summary>Only signals the token; the service's UserCancelled result updates the page.</summary>
    [RelayCommand(CanExecute = nameof(IsSplitting))]
    private void CancelSplit() => splitCancellation?.Cancel();

    public Task ImportDroppedPathsAsync(IEnumerable<string> paths) => OpenFirstPdfAsync(paths);

    public Task ImportSharedPathsAsync(IEnumerable<string> paths) => OpenFirstPdfAsync(paths);

    /// <summary>Only the first existing file is opened; the page works on one PDF.</summary>
    private async Task OpenFirstPdfAsync(IEnumerable<string> paths)
    {
        // Drops and shared paths are ignored while a split holds the lock.
        if (!CanEditWorkflow)
        {
            return;
        }

        // The first non-blank path that exists is chosen; later ones are dropped. For example,
        // [missing.pdf, a.pdf, b.pdf] opens a.pdf. Whether it is a PDF is left to validation.
        var path = paths.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate));
        if (path is null)
        {
            SplitStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        await OpenPdfPathAsync(path);
    }

    /// <summary>
    /// An unusable file leaves the page without a source and shows the file's own message as the
    /// status. A usable one fills a blank output folder and gets one preview row per page.
    /// </summary>
    private async Task OpenPdfPathAsync(string path)
    {
        // The new path is compared against the open source only. With no source, the comparison
        // list is empty.
        var duplicateDecision = await new DuplicateImportGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync([path], SourceFile is null ? [] : [SourceFile.Path]);
        if (!duplicateDecision.ShouldContinue)
        {
            SplitStatus = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        // The old source is closed before validation. A rejected file therefore leaves the page
        // with no source, even if one was open before.
        CloseSource();
        SplitStatus = localizationService.GetString("Convert.Status.Validating");
        var file = await validationService.ValidateAsync(path);
        // A file needs both a valid result and a page count. Without a page count, no preview rows
        // or plan could be built.
        if (!file.IsValid || file.PageCount is null)
        {
            // Uses the file's own message key when it has one, otherwise a generic unsupported-PDF
            // text.
            SplitStatus = localizationService.GetString(file.ValidationMessageKey ?? "Validation.Pdf.Unsupported");
            RefreshSplitState();
            return;
        }

        SourceFile = file;
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            OutputFolder = DefaultOutputFolderResolver.ResolveForImport(settingsService, file.Path);
        }

        // Rows are numbered from 1 to PageCount in ascending order, so CreateRequest lists ticked
        // pages in that order. Thumbnails are not rendered here.
        for (var pageNumber = 1; pageNumber <= file.PageCount.Value; pageNumber++)
        {
            var page = new SplitPreviewPageViewModel(file.Path, pageNumber, renderService, localizationService);
            // CloseSource removes this handler before it drops the rows.
            page.PropertyChanged += OnPreviewPagePropertyChanged;
            PreviewPages.Add(page);
        }

        SplitStatus = localizationService.Format("Split.Status.Loaded", file.DisplayName, file.PageCount.Value);
        // Runs after the rows exist, so SelectedPages mode judges the new rows and not an empty
        // list.
        RefreshSplitState();
        if (IsSelectedPagesMode)
        {
            StartThumbnailLoading();
        }
    }

    private void CloseSource()
    {
        // Stops the thumbnail loop before the render document is cleared and the rows are removed.
        CancelThumbnailLoading();
        if (SourceFile is not null)
        {
            renderService.ClearDocument(SourceFile.Path);
        }

        foreach (var page in PreviewPages)
        {
            // Unsubscribing first means the removed rows can no longer trigger plan rebuilds.
            page.PropertyChanged -= OnPreviewPagePropertyChanged;
        }

        PreviewPages.Clear();
        SourceFile = null;
        Progress = 0;
        ResultSummary = string.Empty;
        // Does not rebuild the plan. Each caller runs RefreshSplitState itself after any further
        // changes.
        ClearWorkflowResultPresentation();
    }

    /// <summary>
    /// AutoRename is the default for the on-screen plan. A missing source becomes an empty path and
    /// a missing mode becomes ExtractRanges.
    /// </summary>
    private PdfSplitRequest CreateRequest(OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename) =>
        new(
            SourceFile?.Path ?? string.Empty,
            SelectedModeOption?.Mode ?? PdfSplitMode.ExtractRanges,
            RangeText,
            EveryNPages,
            PreviewPages.Where(page => page.IsSelected).Select(page => page.PageNumber).ToArray(),
            OutputFolder,
            NamingPattern,
            collisionBehavior);

    /// <summary>
    /// Returns an empty list when no source is open or when planning throws one of the listed
    /// exceptions.
    /// </summary>
    private IReadOnlyList<string> GetRequestedOutputPaths(PdfSplitRequest request)
    {
        if (SourceFile is null)
        {
            return [];
        }

        try
        {
            return splitService.CreatePlan(request, SourceFile).Parts.Select(part => part.OutputPath).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>
    /// The first blocking condition, in the order the split service checks them, or null when a
    /// plan can be made.
    /// </summary>
    private string? GetBlockingValidationKey()
    {
        // With no source, or a source without a page count, nothing else is checked.
        if (SourceFile?.PageCount is not { } pageCount)
        {
            return "Validation.SelectAtLeastOnePdf";
        }

        // ExtractRanges takes the parser's key, which is null for a valid range. EveryNPages
        // blocks below 1, and SelectedPages needs at least one ticked row. SinglePagePdfs adds no
        // check of its own.
        var modeKey = (SelectedModeOption?.Mode ?? PdfSplitMode.ExtractRanges) switch
        {
            PdfSplitMode.ExtractRanges => PageRangeSpec.Parse(RangeText, pageCount).ValidationMessageKey,
            PdfSplitMode.EveryNPages when EveryNPages < 1 => "Split.Validation.EveryNRequired",
            PdfSplitMode.SelectedPages when !PreviewPages.Any(page => page.IsSelected) => "Split.Validation.SelectPreviewPages",
            _ => null
        };
        if (modeKey is not null)
        {
            return modeKey;
        }

        // The folder and pattern checks come after the mode check. So with a bad range and a blank
        // folder, the range message is shown.
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            return "Validation.ChooseOutputFolder";
        }

        return string.IsNullOrWhiteSpace(NamingPattern) ? "Split.Validation.NamingPatternRequired" : null;
    }

    /// <summary>
    /// Rebuilds the planned parts (with AutoRename, as the run would name them now) and the
    /// validation message, and re-checks the commands. Called after every change the plan reads.
    /// </summary>
    private void RefreshSplitState()
    {
        // Cleared first, so a blocked state shows no parts and CanSplit returns false.
        OutputParts.Clear();
        var blockingKey = GetBlockingValidationKey();
        if (blockingKey is null)
        {
            try
            {
                // Non-null here, because a null blocking key requires a source with a page count.
                foreach (var part in splitService.CreatePlan(CreateRequest(), SourceFile!).Parts)
                {
                    OutputParts.Add(new SplitOutputPartViewModel(part, localizationService));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException)
            {
                // Planning errors are reported as an unavailable output location instead of
                // escaping the property change that triggered the rebuild.
                blockingKey = "SmartRecipes.OutputLocation.Unavailable";
            }
        }

        // For example, a plan with 3 parts formats Split.Validation.Ready with 3.
        ValidationMessage = blockingKey is null
            ? localizationService.Format("Split.Validation.Ready", OutputParts.Count)
            : localizationService.GetString(blockingKey);
        OnPropertyChanged(nameof(HasOutputParts));
        OnPropertyChanged(nameof(PreviewSelectionActionLabel));
        // CanSplit depends on OutputParts.Count, which the attribute-driven notifications do not
        // cover, so both commands are re-checked here.
        SplitCommand.NotifyCanExecuteChanged();
        ClearSourceCommand.NotifyCanExecuteChanged();
    }

    private bool CanSplit() => !IsSplitting && OutputParts.Count > 0;

    private bool CanClearSource() => HasSourceFile && !IsSplitting;

    private void OnPreviewPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only tick changes matter; thumbnail state changes on the rows are ignored. Bulk changes
        // from ToggleAllPages are skipped and refreshed once afterwards.
        if (e.PropertyName == nameof(SplitPreviewPageViewModel.IsSelected) && !isChangingAllSelections)
        {
            RefreshSplitState();
        }
    }

    private void ApplySplitResult(PdfSplitResult result, Guid queueItemId)
    {
        // Each branch sets the page status, the summary, the result presentation and the queue
        // entry. Any status other than the three named ones is treated as a generic failure.
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                // Forces a full bar even if the last report was below 100.
                Progress = 100;
                SplitStatus = localizationService.GetString("Convert.Status.Completed");
                ResultSummary = localizationService.Format(
                    "Split.Result.Success",
                    result.OutputFileCount,
                    result.TotalPageReferences,
                    result.Elapsed.TotalSeconds);
                ShowSuccessfulWorkflowResult(
                    ResultSummary,
                    result.OutputPaths,
                    $"{FormatFileSize(result.OriginalSize)} → {FormatFileSize(result.OutputTotalSize)}",
                    primaryCommand: SplitCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Complete(queueItemId, ResultSummary, result.OutputPaths);
                break;
            case OperationResultStatus.UserCancelled:
                SplitStatus = localizationService.GetString("Convert.Status.Cancelled");
                ResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(WorkflowPresentationState.Cancelled, ResultSummary, primaryCommand: SplitCommand, secondaryCommand: ResetWorkflowCommand);
                // Marks the queue entry as cancelled instead of failed, whether the cancel came
                // from the page or from the queue.
                batchQueueService.Cancel(queueItemId);
                break;
            case OperationResultStatus.ValidationFailure:
                SplitStatus = localizationService.GetString("Convert.Status.Failed");
                // Uses the service's validation key when it gives one, otherwise the generic
                // no-originals-changed text.
                ResultSummary = localizationService.GetString(result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: SplitCommand, secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
            default:
                SplitStatus = localizationService.GetString("Convert.Status.Failed");
                ResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: SplitCommand, secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
        }
    }

    private void StartThumbnailLoading()
    {
        CancelThumbnailLoading();
        // No loop starts without rows. The old token has already been cancelled and cleared above.
        if (PreviewPages.Count == 0)
        {
            return;
        }

        thumbnailCancellation = new CancellationTokenSource();
        // The loop runs without being awaited. It ends quietly on cancellation, which
        // StartThumbnailLoading and CloseSource trigger.
        _ = LoadThumbnailsProgressivelyAsync(thumbnailCancellation.Token);
    }

    private async Task LoadThumbnailsProgressivelyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Works on a copy of the list, so clearing PreviewPages during an await cannot break
            // the enumeration. Rows already Ready are skipped, so leaving and re-entering
            // SelectedPages mode only loads what is missing.
            foreach (var page in PreviewPages.Where(page => page.ThumbnailState != PdfThumbnailState.Ready).ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                await page.LoadThumbnailAsync(cancellationToken);
                // Yields between pages so other work on the UI context can run between thumbnails.
                await Task.Yield();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelThumbnailLoading()
    {
        // The token is cancelled before disposal so the running loop sees the request. The field
        // is then cleared so StartThumbnailLoading can create a new one.
        thumbnailCancellation?.Cancel();
        thumbnailCancellation?.Dispose();
        thumbnailCancellation = null;
    }

    /// <summary>
    /// Uses 1024-based units. For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 5242880
    /// gives "5 MB". The decimal separator follows the current culture.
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
}
