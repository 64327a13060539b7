/*
 * Runs the dashboard page, where PDF paths arrive from file and folder pickers, drag and drop, the
 * recent list, the launch request or another page, and are passed to other tool pages. Every
 * import route goes through ImportPathsAsync, which runs a duplicate check, validates through the
 * import service, fills the imported-file and preview collections, records recent files and then
 * calls RefreshImportState. Computed labels are not stored, so each change must re-raise the
 * properties that depend on it. Quick actions navigate to a tool page and hand over valid paths,
 * which are then removed here. Batch queue view models are cached by item id and reconciled in
 * place against the queue service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Launching;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class DashboardPageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    private readonly ILocalizationService localizationService;
    private readonly IFileImportService fileImportService;
    private readonly IRecentFileService recentFileService;
    private readonly IDialogService dialogService;
    private readonly IPdfRenderService pdfRenderService;
    private readonly IPdfRenderSessionFactory pdfRenderSessionFactory;
    private readonly IBatchQueueService batchQueueService;
    /// <summary>
    /// Stays null when not supplied, and then OpenQuickActionAsync does nothing at all.
    /// </summary>
    private readonly INavigationService? navigationService;
    /// <summary>
    /// May be null; it is passed as is to DuplicateImportGuard on each import.
    /// </summary>
    private readonly ISettingsService? settingsService;
    /// <summary>
    /// Cache of queue row view models keyed by BatchQueueItem.Id, so a row keeps its instance
    /// across refreshes; RefreshQueueItems disposes an entry once its id leaves the service.
    /// </summary>
    private readonly Dictionary<Guid, BatchQueueItemViewModel> batchQueueItemViewModels = new();
    /// <summary>
    /// Read once at the start of AddFolderAsync; toggling it also raises FolderRecursionHint
    /// through the generated property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FolderRecursionHint))]
    private bool includeSubfolders;
    /// <summary>
    /// Last status line, overwritten by every import, removal, clear and quick-action path.
    /// </summary>
    [ObservableProperty]
    private string importStatus = string.Empty;

    /// <summary>
    /// Any service left null gets a concrete default, except navigation and settings, which stay
    /// null; collections and quick actions are built before the launch import starts.
    /// </summary>
    public DashboardPageViewModel(LaunchRequest launchRequest, ILocalizationService localizationService, IPdfRenderService? pdfRenderService = null, IFileImportService? fileImportService = null, IRecentFileService? recentFileService = null, IDialogService? dialogService = null, IBatchQueueService? batchQueueService = null, INavigationService? navigationService = null, ISettingsService? settingsService = null, IPdfRenderSessionFactory? pdfRenderSessionFactory = null)
        : base(localizationService, "Navigation.Dashboard", "Page.Dashboard.Description", "Page.Dashboard.Empty.NoFilesTitle", "Page.Dashboard.Empty.NoFilesDescription", ["Action.AddFiles", "Action.OpenRecent", "Action.StartRecipe"])
    {
        this.localizationService = localizationService;
        this.pdfRenderService = pdfRenderService ?? new WindowsPdfRenderService();
        // The Windows render service gets the Windows session factory; any other render service is
        // wrapped so preview sessions still render through that same service.
        this.pdfRenderSessionFactory = pdfRenderSessionFactory ?? (this.pdfRenderService is WindowsPdfRenderService ? new WindowsPdfRenderSessionFactory() : new PdfRenderServiceSessionFactory(this.pdfRenderService));
        this.fileImportService = fileImportService ?? new FileImportService();
        this.recentFileService = recentFileService ?? new RecentFileService(new JsonSettingsService());
        this.dialogService = dialogService ?? new WpfDialogService();
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.navigationService = navigationService;
        this.settingsService = settingsService;
        // Built with zero ready files, so the single-file order with split second is used until an
        // import rebuilds it.
        QuickActions = CreateQuickActions(localizationService);
        RefreshRecentFiles();
        RefreshQueueItems();
        ImportStatus = localizationService.GetString("Import.Status.Ready");
        // The launch import is started here but not awaited; callers can await InitialImportTask,
        // which is already completed when the launch request carries no files.
        InitialImportTask = launchRequest.Files.Count == 0
            ? Task.CompletedTask
            : ImportPathsAsync(launchRequest.Files.Select(static file => file.Path));
    }

    public ObservableCollection<ImportedFileViewModel> ImportedFiles { get; } = new();
    public ObservableCollection<PdfPreviewDocumentViewModel> PreviewDocuments { get; } = new();
    public ObservableCollection<RecentFileViewModel> RecentFiles { get; } = new();
    public ObservableCollection<BatchQueueItemViewModel> BatchQueueItems { get; } = new();
    public ObservableCollection<DashboardQuickActionViewModel> QuickActions { get; }
    public Task InitialImportTask { get; }
    /// <summary>
    /// Opens the same multi-select PDF picker as the AddFiles command.
    /// </summary>
    public Task PromptForFilesAsync()
    {
        return AddFilesAsync();
    }

    /// <summary>
    /// The Has* properties are computed on each read and raise no change of their own;
    /// RefreshImportState, RefreshRecentFiles and RefreshQueueItems raise them.
    /// </summary>
    public bool HasImportedFiles => ImportedFiles.Count > 0;
    public bool HasPreviewDocuments => PreviewDocuments.Count > 0;
    public bool HasRecentFiles => RecentFiles.Count > 0;
    public bool HasQueueItems => BatchQueueItems.Count > 0;
    /// <summary>
    /// Reads the service items rather than BatchQueueItems and is true when any item is Succeeded,
    /// Failed or Cancelled.
    /// </summary>
    public bool HasClearableRecentOperations => batchQueueService.Items.Any(IsTerminalQueueItem);
    public string PreviewSectionTitle => localizationService.GetString("Preview.Section.Title");
    public string PreviewSectionDescription => localizationService.GetString("Preview.Section.Description");
    public string RemoveDocumentLabel => localizationService.GetString("Common.Remove");
    public string RemoveDocumentTooltip => localizationService.GetString("Preview.Document.RemoveTooltip");
    public string AddFilesLabel => localizationService.GetString("Import.Action.AddFiles");
    public string AddFolderLabel => localizationService.GetString("Import.Action.AddFolder");
    public string RemoveSelectedLabel => localizationService.GetString("Import.Action.RemoveSelected");
    public string ClearListLabel => localizationService.GetString("Import.Action.ClearList");
    public string IncludeSubfoldersLabel => localizationService.GetString("Import.Option.IncludeSubfolders");
    public string FolderRecursionHint => IncludeSubfolders ? localizationService.GetString("Import.Option.RecursionEnabled") : localizationService.GetString("Import.Option.RecursionDisabled");
    public string ImportListTitle => localizationService.GetString("Import.List.Title");
    public string ImportListDescription => localizationService.GetString("Import.List.Description");
    /// <summary>
    /// Falls back to the plain import list title and description while nothing has been imported.
    /// </summary>
    public string ImportPanelTitle => HasImportedFiles ? localizationService.GetString("Dashboard.Imported.ReadyTitle") : ImportListTitle;
    public string ImportPanelDescription => HasImportedFiles ? localizationService.GetString("Dashboard.Imported.ReadyDescription") : ImportListDescription;
    public string ImportedFilesTitle => localizationService.GetString("Dashboard.ImportedFiles.Title");
    /// <summary>
    /// Counts only valid files: three imported with one valid gives the single-file message.
    /// </summary>
    public string ReadyNextStepMessage => ImportedFiles.Count(file => file.IsValid) > 1 ? localizationService.GetString("Dashboard.Imported.NextStep.Multiple") : localizationService.GetString("Dashboard.Imported.NextStep.Single");
    /// <summary>
    /// Counts all imported files, valid or not: with four files it formats the multiple summary
    /// with 4 and the first file's display name; with none it is empty.
    /// </summary>
    public string ReadyFileSummary => ImportedFiles.Count == 0
        ? string.Empty
        : ImportedFiles.Count == 1
            ? localizationService.Format("Dashboard.Imported.FileSummary.Single", ImportedFiles[0].DisplayName)
            : localizationService.Format("Dashboard.Imported.FileSummary.Multiple", ImportedFiles.Count, ImportedFiles[0].DisplayName);
    public string RecentFilesTitle => localizationService.GetString("Recent.Title");
    public string RecentFilesDescription => localizationService.GetString("Recent.Description");
    public string ClearRecentFilesLabel => localizationService.GetString("Import.Action.ClearList");
    public string EmptyRecentFilesText => localizationService.GetString("Recent.Empty");
    public string DragDropHint => localizationService.GetString("Import.DragDrop.Hint");
    public string QueueSummaryTitle => localizationService.GetString("Queue.Summary.Title");
    public string EmptyQueueText => localizationService.GetString("Queue.Empty");
    public string TrustMessage => localizationService.GetString("Dashboard.TrustMessage");
    public string StartPathAddFilesLabel => HasImportedFiles ? localizationService.GetString("Dashboard.StartPath.AddFiles.Done") : localizationService.GetString("Dashboard.StartPath.AddFiles");
    public string StartPathChooseToolLabel => HasImportedFiles ? localizationService.GetString("Dashboard.StartPath.ChooseTool.Next") : localizationService.GetString("Dashboard.StartPath.ChooseTool");
    public string StartPathSaveCopyLabel => localizationService.GetString("Dashboard.StartPath.SaveCopy");
    public string QuickActionsTitle => localizationService.GetString("Dashboard.QuickActions.Title");
    /// <summary>
    /// Three-way choice: waiting text when empty, otherwise multiple or single text by the number
    /// of valid files, as in ReadyNextStepMessage.
    /// </summary>
    public string QuickActionsDescription => !HasImportedFiles
        ? localizationService.GetString("Dashboard.QuickActions.Description")
        : ImportedFiles.Count(file => file.IsValid) > 1
            ? localizationService.GetString("Dashboard.QuickActions.ReadyDescription.Multiple")
            : localizationService.GetString("Dashboard.QuickActions.ReadyDescription.Single");
    public string QuickActionsStateMessage => !HasImportedFiles
        ? localizationService.GetString("Dashboard.QuickActions.WaitingState")
        : ImportedFiles.Count(file => file.IsValid) > 1
            ? localizationService.GetString("Dashboard.QuickActions.ReadyState.Multiple")
            : localizationService.GetString("Dashboard.QuickActions.ReadyState.Single");
    public string RecentOperationsTitle => localizationService.GetString("Dashboard.RecentOperations.Title");
    public string ClearRecentOperationsLabel => localizationService.GetString("Queue.Action.ClearCompleted");
    public string EmptyRecentOperationsText => localizationService.GetString("Dashboard.RecentOperations.Empty");

    /// <summary>
    /// Stops rendering on every preview without removing it; RefreshDashboardState resumes them.
    /// </summary>
    public void CancelPreviewRendering()
    {
        foreach (var document in PreviewDocuments)
        {
            document.CancelRendering();
        }
    }

    public async Task ImportDroppedPathsAsync(IEnumerable<string> paths)
    {
        await ImportPathsAsync(paths);
    }

    /// <summary>
    /// Part of IImportedPathReceiver; OpenQuickActionAsync on another dashboard-style page calls
    /// this to hand paths over, and it runs the full import with its duplicate check.
    /// </summary>
    public Task ImportSharedPathsAsync(IEnumerable<string> paths)
    {
        return ImportPathsAsync(paths);
    }

    /// <summary>
    /// The localized properties hold no cached text, so each one must be raised here or it keeps
    /// showing the old language; a new localized property needs its own line.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        OnPropertyChanged(nameof(PreviewSectionTitle));
        OnPropertyChanged(nameof(PreviewSectionDescription));
        OnPropertyChanged(nameof(RemoveDocumentLabel));
        OnPropertyChanged(nameof(RemoveDocumentTooltip));
        OnPropertyChanged(nameof(AddFilesLabel));
        OnPropertyChanged(nameof(AddFolderLabel));
        OnPropertyChanged(nameof(RemoveSelectedLabel));
        OnPropertyChanged(nameof(ClearListLabel));
        OnPropertyChanged(nameof(IncludeSubfoldersLabel));
        OnPropertyChanged(nameof(FolderRecursionHint));
        OnPropertyChanged(nameof(ImportListTitle));
        OnPropertyChanged(nameof(ImportListDescription));
        OnPropertyChanged(nameof(ImportPanelTitle));
        OnPropertyChanged(nameof(ImportPanelDescription));
        OnPropertyChanged(nameof(ImportedFilesTitle));
        OnPropertyChanged(nameof(ReadyNextStepMessage));
        OnPropertyChanged(nameof(ReadyFileSummary));
        OnPropertyChanged(nameof(RecentFilesTitle));
        OnPropertyChanged(nameof(RecentFilesDescription));
        OnPropertyChanged(nameof(ClearRecentFilesLabel));
        OnPropertyChanged(nameof(EmptyRecentFilesText));
        OnPropertyChanged(nameof(DragDropHint));
        OnPropertyChanged(nameof(QueueSummaryTitle));
        OnPropertyChanged(nameof(EmptyQueueText));
        OnPropertyChanged(nameof(TrustMessage));
        OnPropertyChanged(nameof(StartPathAddFilesLabel));
        OnPropertyChanged(nameof(StartPathChooseToolLabel));
        OnPropertyChanged(nameof(StartPathSaveCopyLabel));
        OnPropertyChanged(nameof(QuickActionsTitle));
        OnPropertyChanged(nameof(QuickActionsDescription));
        OnPropertyChanged(nameof(QuickActionsStateMessage));
        OnPropertyChanged(nameof(RecentOperationsTitle));
        OnPropertyChanged(nameof(ClearRecentOperationsLabel));
        OnPropertyChanged(nameof(EmptyRecentOperationsText));
        // Child view models carry their own localized text and are refreshed one by one.
        foreach (var quickAction in QuickActions)
        {
            quickAction.RefreshLocalization();
        }
        foreach (var file in ImportedFiles)
        {
            file.RefreshLocalization();
        }
        foreach (var document in PreviewDocuments)
        {
            document.RefreshLocalization();
        }
        foreach (var recentFile in RecentFiles)
        {
            recentFile.RefreshLocalization();
        }
        foreach (var queueItem in BatchQueueItems)
        {
            // Queue rows use Refresh, which is the only refresh method shown for them.
            queueItem.Refresh();
        }
    }

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        // Whatever the picker returns goes straight to ImportPathsAsync; an empty selection ends
        // with the NoFilesFound status.
        var selected = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("Import.Dialog.AddFiles.Title"),
            localizationService.GetString("Import.Dialog.PdfFilter"),
            AllowMultiple: true));
        await ImportPathsAsync(selected);
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(
            localizationService.GetString("Import.Dialog.AddFolder.Title")));
        // A blank or cancelled folder choice returns without touching the status.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // Copied into a local before the background scan so the scan uses the value from when the
        // folder was chosen.
        var includeSubfolders = IncludeSubfolders;
        // Folder enumeration runs on the thread pool; the import itself resumes afterwards.
        var files = await Task.Run(() => fileImportService.GetPdfFilesFromFolder(folder, includeSubfolders));
        await ImportPathsAsync(files);
    }

    /// <summary>
    /// Enabled while any file is selected; each file's IsSelected change re-checks this through the
    /// handler attached in ImportPathsAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelected()
    {
        // ToArray takes a snapshot because RemoveImportedFile changes ImportedFiles inside the
        // loop.
        foreach (var file in ImportedFiles.Where(file => file.IsSelected).ToArray())
        {
            RemoveImportedFile(file);
        }

        ImportStatus = localizationService.GetString("Import.Status.RemovedSelected");
        RefreshImportState();
    }

    [RelayCommand(CanExecute = nameof(CanClearList))]
    private void ClearList()
    {
        // Each preview's rendering is cleared before the collection is emptied so no preview is
        // dropped with live rendering.
        foreach (var document in PreviewDocuments)
        {
            document.ClearRendering();
        }

        ImportedFiles.Clear();
        PreviewDocuments.Clear();
        ImportStatus = localizationService.GetString("Import.Status.Cleared");
        RefreshImportState();
    }

    [RelayCommand]
    private async Task ImportRecentAsync(RecentFileViewModel recentFile)
    {
        // A null command parameter is ignored.
        if (recentFile is not null)
        {
            await ImportPathsAsync(new[] { recentFile.Path });
        }
    }

    [RelayCommand(CanExecute = nameof(CanClearRecentFiles))]
    private async Task ClearRecentFilesAsync()
    {
        // Clears the stored list first, then rebuilds the bound list from the service, which also
        // updates this command's state.
        await recentFileService.ClearAsync();
        RefreshRecentFiles();
    }

    [RelayCommand(CanExecute = nameof(CanClearRecentOperations))]
    private void ClearRecentOperations()
    {
        // The service removes finished items; RefreshQueueItems then disposes their rows and drops
        // them from the list.
        batchQueueService.ClearCompleted();
        RefreshQueueItems();
    }

    [RelayCommand]
    private async Task OpenQuickActionAsync(DashboardQuickActionViewModel? quickAction)
    {
        if (quickAction is null)
        {
            return;
        }

        // Acts only when navigation reports success; with no navigation service or a failed
        // navigation the status stays as it was.
        if (navigationService?.NavigateTo(quickAction.NavigationKey) == true)
        {
            // Only valid, non-blank paths are sent, with case-insensitive duplicates collapsed, in
            // import order.
            var pathsToTransfer = ImportedFiles
                .Where(file => file.IsValid)
                .Select(file => file.Path)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Paths are handed over only when the newly shown page implements
            // IImportedPathReceiver; otherwise only the status changes.
            if (pathsToTransfer.Length > 0 && navigationService.CurrentPage is IImportedPathReceiver receiver)
            {
                // A positive cap keeps the first that many paths: with three paths and a cap of 1
                // only the first is sent and the other two stay here. A null or non-positive cap
                // sends all of them.
                var pathsForCurrentTool = quickAction.MaximumTransferPathCount is > 0
                    ? pathsToTransfer.Take(quickAction.MaximumTransferPathCount.Value).ToArray()
                    : pathsToTransfer;

                await receiver.ImportSharedPathsAsync(pathsForCurrentTool);
                // Runs after the receiving page has finished its import, and removes only the
                // paths actually sent.
                RemoveImportedStateAfterToolTransfer(pathsForCurrentTool, quickAction.Title);
            }
            else
            {
                ImportStatus = localizationService.Format("Dashboard.QuickActions.Selected", quickAction.Title);
            }
        }
    }

    /// <summary>
    /// Removes only the preview; the matching imported-file entry stays in ImportedFiles.
    /// </summary>
    [RelayCommand]
    private void RemovePreviewDocument(PdfPreviewDocumentViewModel? document)
    {
        if (document is null)
        {
            return;
        }

        document.ClearRendering();
        PreviewDocuments.Remove(document);
        // HasPreviewDocuments is computed and has to be raised by hand after removal.
        OnPropertyChanged(nameof(HasPreviewDocuments));
    }

    private bool CanRemoveSelected()
    {
        return ImportedFiles.Any(file => file.IsSelected);
    }

    private bool CanClearList()
    {
        return ImportedFiles.Count > 0;
    }

    private bool CanClearRecentFiles()
    {
        return RecentFiles.Count > 0;
    }

    private bool CanClearRecentOperations()
    {
        return HasClearableRecentOperations;
    }

    private async Task ImportPathsAsync(IEnumerable<string> paths)
    {
        // Blank entries are dropped first; if none remain the import ends with NoFilesFound and no
        // dialog is shown.
        var pathArray = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        if (pathArray.Length == 0)
        {
            ImportStatus = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }

        // The guard compares incoming paths with the ones already imported and may ask the user;
        // its decision either stops the import or says whether duplicates are kept.
        var duplicateDecision = await new DuplicateImportGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(pathArray, ImportedFiles.Select(file => file.Path));
        if (!duplicateDecision.ShouldContinue)
        {
            ImportStatus = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        ImportStatus = localizationService.Format("Import.Status.Validating", pathArray.Length);
        // Current items are passed so the service can find duplicates, and the result reports
        // valid, invalid and duplicate counts for the status line.
        var result = await fileImportService.ImportPathsAsync(pathArray, ImportedFiles.Select(static file => file.Item), allowDuplicates: duplicateDecision.AllowDuplicates);

        foreach (var item in result.Items)
        {
            var importedFile = new ImportedFileViewModel(item, localizationService);
            // Each new file gets its own handler so the RemoveSelected command re-evaluates
            // whenever a checkbox changes.
            importedFile.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ImportedFileViewModel.IsSelected))
                {
                    RemoveSelectedCommand.NotifyCanExecuteChanged();
                }
            };
            ImportedFiles.Add(importedFile);
            // Invalid files appear in the list but never get a preview.
            if (item.IsValid)
            {
                AddPreviewDocument(item.Path);
            }
        }

        // Every returned item, valid or not, is given to the recent service before the bound
        // recent list is rebuilt.
        await recentFileService.AddRecentFilesAsync(result.Items);
        RefreshRecentFiles();
        ImportStatus = localizationService.Format("Import.Status.Imported", result.ValidCount, result.InvalidCount, result.DuplicateCount);

        // Raises the derived labels and command states and rebuilds quick actions for the new
        // valid count.
        RefreshImportState();
    }

    /// <summary>
    /// Keeps one preview per path, compared case-insensitively, even when duplicates are imported;
    /// loading starts without being awaited so the import carries on.
    /// </summary>
    private void AddPreviewDocument(string path)
    {
        if (PreviewDocuments.Any(document => document.DocumentPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var preview = new PdfPreviewDocumentViewModel(path, pdfRenderService, localizationService, pdfRenderSessionFactory);
        PreviewDocuments.Add(preview);
        preview.LoadAsync();
    }

    /// <summary>
    /// The preview is kept while another valid entry with the same path remains: import a path
    /// twice, remove one copy, and its preview stays until the second copy goes.
    /// </summary>
    private void RemoveImportedFile(ImportedFileViewModel file)
    {
        ImportedFiles.Remove(file);
        if (!ImportedFiles.Any(item => item.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase) && item.IsValid))
        {
            var preview = PreviewDocuments.FirstOrDefault(document => document.DocumentPath.Equals(file.Path, StringComparison.OrdinalIgnoreCase));
            if (preview is not null)
            {
                preview.ClearRendering();
                PreviewDocuments.Remove(preview);
            }
        }
    }

    /// <summary>
    /// Path matching is case-insensitive, so every imported entry of a transferred path, duplicates
    /// included, is removed along with its preview.
    /// </summary>
    private void RemoveImportedStateAfterToolTransfer(IEnumerable<string> transferredPaths, string toolTitle)
    {
        var transferredPathSet = transferredPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in ImportedFiles.Where(file => transferredPathSet.Contains(file.Path)).ToArray())
        {
            RemoveImportedFile(file);
        }

        ImportStatus = localizationService.Format("Dashboard.QuickActions.Transferred", toolTitle);
        RefreshImportState();
    }

    /// <summary>
    /// Rebuilds the list from the service each time, so new row instances replace the old ones.
    /// </summary>
    private void RefreshRecentFiles()
    {
        RecentFiles.Clear();
        foreach (var recentFile in recentFileService.GetRecentFiles())
        {
            RecentFiles.Add(new RecentFileViewModel(recentFile, localizationService));
        }

        OnPropertyChanged(nameof(HasRecentFiles));
        ClearRecentFilesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reloads recent files and queue rows and resumes each preview, undoing
    /// CancelPreviewRendering.
    /// </summary>
    public void RefreshDashboardState()
    {
        RefreshRecentFiles();
        RefreshQueueItems();
        foreach (var document in PreviewDocuments)
        {
            document.ResumeRenderingAsync();
        }
    }

    private void RefreshQueueItems()
    {
        // First step: dispose and forget cached rows whose id is no longer in the service.
        var currentIds = batchQueueService.Items.Select(item => item.Id).ToHashSet();
        foreach (var id in batchQueueItemViewModels.Keys.Where(id => !currentIds.Contains(id)).ToArray())
        {
            if (batchQueueItemViewModels.Remove(id, out var removedItem))
            {
                removedItem.Dispose();
            }
        }

        // Second step: list the rows in service order, reusing cached rows and creating only new
        // ones.
        var desiredItems = new List<BatchQueueItemViewModel>(batchQueueService.Items.Count);
        foreach (var item in batchQueueService.Items)
        {
            if (!batchQueueItemViewModels.TryGetValue(item.Id, out var viewModel))
            {
                viewModel = new BatchQueueItemViewModel(item, localizationService);
                batchQueueItemViewModels.Add(item.Id, viewModel);
            }

            desiredItems.Add(viewModel);
        }

        // Third step: reorder the bound list in place rather than clearing it.
        var queueMembershipChanged = SynchronizeQueueItems(desiredItems);
        if (queueMembershipChanged)
        {
            // HasQueueItems can only change with membership, but the clearable flag and command
            // are raised every time because item states can change while membership stays the
            // same.
            OnPropertyChanged(nameof(HasQueueItems));
        }
        OnPropertyChanged(nameof(HasClearableRecentOperations));
        ClearRecentOperationsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Succeeded, Failed and Cancelled count as finished; any other state is left for
    /// ClearCompleted.
    /// </summary>
    private static bool IsTerminalQueueItem(BatchQueueItem item)
    {
        return item.State is BatchQueueItemState.Succeeded or BatchQueueItemState.Failed or BatchQueueItemState.Cancelled;
    }

    /// <summary>
    /// Call after any change to ImportedFiles or PreviewDocuments; without it panel texts, quick
    /// actions and the RemoveSelected and ClearList buttons show the old state.
    /// </summary>
    private void RefreshImportState()
    {
        RefreshQuickActions();
        OnPropertyChanged(nameof(HasImportedFiles));
        OnPropertyChanged(nameof(HasPreviewDocuments));
        OnPropertyChanged(nameof(ImportPanelTitle));
        OnPropertyChanged(nameof(ImportPanelDescription));
        OnPropertyChanged(nameof(ReadyNextStepMessage));
        OnPropertyChanged(nameof(ReadyFileSummary));
        OnPropertyChanged(nameof(StartPathAddFilesLabel));
        OnPropertyChanged(nameof(StartPathChooseToolLabel));
        OnPropertyChanged(nameof(QuickActionsDescription));
        OnPropertyChanged(nameof(QuickActionsStateMessage));
        RemoveSelectedCommand.NotifyCanExecuteChanged();
        ClearListCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds the whole set so the order and primary flags follow the valid-file count; the
    /// collection instance is kept and only its contents are replaced.
    /// </summary>
    private void RefreshQuickActions()
    {
        QuickActions.Clear();
        foreach (var quickAction in CreateQuickActions(localizationService, ImportedFiles.Count(file => file.IsValid)))
        {
            QuickActions.Add(quickAction);
        }
    }

    private static ObservableCollection<DashboardQuickActionViewModel> CreateQuickActions(ILocalizationService localizationService)
    {
        return CreateQuickActions(localizationService, 0);
    }

    private static ObservableCollection<DashboardQuickActionViewModel> CreateQuickActions(
        ILocalizationService localizationService,
        int readyFileCount)
    {
        // The three flagged as primary: more than one ready file makes merge primary in place of
        // split.
        string[] primaryActions = readyFileCount > 1
            ? ["document-correction", "merge", "compress"]
            : ["document-correction", "split", "compress"];

        // Seven actions either way; with two or more ready files merge moves to second and split
        // to fourth, and with zero or one file split is second and merge fourth.
        return new ObservableCollection<DashboardQuickActionViewModel>(
            (readyFileCount > 1
                ? new[] { "document-correction", "merge", "compress", "split", "convert", "ocr", "organize" }
                : new[] { "document-correction", "split", "compress", "merge", "convert", "ocr", "organize" })
            .Select(key => CreateQuickAction(localizationService, key, primaryActions.Contains(key))));
    }

    private static DashboardQuickActionViewModel CreateQuickAction(
        ILocalizationService localizationService,
        string key,
        bool isBeginnerPrimary)
    {
        // Any key not listed, including "merge", falls to the merge action.
        return key switch
        {
            "document-correction" => new DashboardQuickActionViewModel("document-correction", "D", "Dashboard.QuickAction.DocumentCorrection.Title", "Dashboard.QuickAction.DocumentCorrection.Description", localizationService, isBeginnerPrimary, fallbackTitleKey: "Navigation.DocumentCorrection", fallbackDescriptionKey: "Page.DocumentCorrection.Description", isBeta: true),
            "split" => new DashboardQuickActionViewModel("split", "S", "Dashboard.QuickAction.Split.Title", "Dashboard.QuickAction.Split.Description", localizationService, isBeginnerPrimary, 1),
            "compress" => new DashboardQuickActionViewModel("compress", "C", "Dashboard.QuickAction.Compress.Title", "Dashboard.QuickAction.Compress.Description", localizationService, isBeginnerPrimary),
            "convert" => new DashboardQuickActionViewModel("convert", "V", "Dashboard.QuickAction.Convert.Title", "Dashboard.QuickAction.Convert.Description", localizationService, isBeginnerPrimary, 1),
            "ocr" => new DashboardQuickActionViewModel("ocr", "T", "Dashboard.QuickAction.OCR.Title", "Dashboard.QuickAction.OCR.Description", localizationService, isBeginnerPrimary),
            "organize" => new DashboardQuickActionViewModel("organize", "O", "Dashboard.QuickAction.Organize.Title", "Dashboard.QuickAction.Organize.Description", localizationService, isBeginnerPrimary, 1),
            _ => new DashboardQuickActionViewModel("merge", "M", "Dashboard.QuickAction.Merge.Title", "Dashboard.QuickAction.Merge.Description", localizationService, isBeginnerPrimary)
        };
    }

    /// <summary>
    /// Walks the desired order and moves or inserts rows until each position matches. From [A,B,C]
    /// to [B,C]: B moves to 0 giving [B,A,C], C moves to 1 giving [B,C,A], then A is trimmed;
    /// returns true.
    /// </summary>
    private bool SynchronizeQueueItems(IReadOnlyList<BatchQueueItemViewModel> desiredItems)
    {
        var changed = false;
        for (var index = 0; index < desiredItems.Count; index++)
        {
            var item = desiredItems[index];
            if (index >= BatchQueueItems.Count || !ReferenceEquals(BatchQueueItems[index], item))
            {
                var currentIndex = BatchQueueItems.IndexOf(item);
                if (currentIndex >= 0)
                {
                    BatchQueueItems.Move(currentIndex, index);
                }
                else
                {
                    BatchQueueItems.Insert(index, item);
                }
                changed = true;
            }
        }

        // After the loop the first desiredItems.Count positions match, so anything past that count
        // is removed from the end.
        while (BatchQueueItems.Count > desiredItems.Count)
        {
            BatchQueueItems.RemoveAt(BatchQueueItems.Count - 1);
            changed = true;
        }

        return changed;
    }
}
