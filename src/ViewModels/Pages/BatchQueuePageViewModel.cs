/*
 * Mirrors the batch queue service's jobs into one cached view model per job Id and sorts them into
 * a full list plus five state buckets that the page binds to. The constructor builds the
 * collections, subscribes to the service's ItemsChanged event and fills them once. Each later
 * change goes through a dispatcher gate into RefreshQueueItems, which reuses cached rows, disposes
 * rows whose jobs are gone, and updates the observable collections in place. Counts, flags and the
 * summary sentence are computed from those collections on every read, so any collection change is
 * followed by notifications for all of them. Commands pass a row's Id back to the service, share
 * its single output file, or navigate to the dashboard.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class BatchQueuePageViewModel : ToolPageViewModel
{
    /// <summary>
    /// Keeping one instance per job Id across refreshes matters because SynchronizeCollection
    /// compares rows by reference; reused instances let unchanged rows stay in place instead of
    /// being replaced. An entry is removed and disposed only when its Id is no longer in the
    /// service's Items.
    /// </summary>
    private readonly Dictionary<Guid, BatchQueueItemViewModel> itemViewModels = new();
    private readonly ILocalizationService localizationService;
    private readonly IBatchQueueService batchQueueService;
    /// <summary>
    /// When left null, StartTask does nothing.
    /// </summary>
    private readonly INavigationService? navigationService;
    private readonly IFileShareService fileShareService;
    private readonly IDialogService dialogService;
    /// <summary>
    /// ItemsChanged never calls RefreshQueueItems directly; it always goes through this gate's
    /// RunOrSchedule.
    /// </summary>
    private readonly UiDispatcherGate queueRefreshDispatcher = new();

    public BatchQueuePageViewModel(
        ILocalizationService localizationService,
        IBatchQueueService? batchQueueService = null,
        INavigationService? navigationService = null,
        IFileShareService? fileShareService = null,
        IDialogService? dialogService = null)
        : base(
            localizationService,
            "Navigation.BatchQueue",
            "Page.BatchQueue.Description",
            "Page.BatchQueue.Empty.Title",
            "Page.BatchQueue.Empty.Description",
            Array.Empty<string>(),
            fileShareService: fileShareService)
    {
        this.localizationService = localizationService;
        // Each optional dependency falls back to a default, so only the localization service must
        // be supplied.
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.navigationService = navigationService;
        this.fileShareService = fileShareService ?? WindowsFileShareService.Shared;
        this.dialogService = dialogService ?? new WpfDialogService();
        QueueItems = new ObservableCollection<BatchQueueItemViewModel>();
        RunningItems = new ObservableCollection<BatchQueueItemViewModel>();
        QueuedItems = new ObservableCollection<BatchQueueItemViewModel>();
        CompletedItems = new ObservableCollection<BatchQueueItemViewModel>();
        FailedItems = new ObservableCollection<BatchQueueItemViewModel>();
        CancelledItems = new ObservableCollection<BatchQueueItemViewModel>();
        // The collections are created before subscribing because both the handler and
        // RefreshQueueItems write into them.
        this.batchQueueService.ItemsChanged += OnBatchQueueItemsChanged;
        // The collections start empty, so any job already in the service makes this first refresh
        // report a change and raise the summary notifications.
        RefreshQueueItems();
    }

    public ObservableCollection<BatchQueueItemViewModel> QueueItems { get; }

    public ObservableCollection<BatchQueueItemViewModel> RunningItems { get; }

    public ObservableCollection<BatchQueueItemViewModel> QueuedItems { get; }

    public ObservableCollection<BatchQueueItemViewModel> CompletedItems { get; }

    public ObservableCollection<BatchQueueItemViewModel> FailedItems { get; }

    public ObservableCollection<BatchQueueItemViewModel> CancelledItems { get; }

    /// <summary>
    /// These counts and flags have no backing fields; their values change only through the
    /// collections, which is why NotifyQueueSummaryChanged has to name each one.
    /// </summary>
    public bool HasQueueItems => QueueItems.Count > 0;

    public bool HasRunningJobs => RunningItems.Count > 0;

    public bool HasQueuedJobs => QueuedItems.Count > 0;

    public bool HasActiveJobs => HasRunningJobs || HasQueuedJobs;

    public bool HasCompletedJobs => CompletedItems.Count > 0;

    public bool HasFailedJobs => FailedItems.Count > 0;

    public bool HasCancelledJobs => CancelledItems.Count > 0;

    /// <summary>
    /// Reads the service's Items rather than the collections, matching the CanExecute check of
    /// ClearCompletedCommand.
    /// </summary>
    public bool CanClearCompletedItems => CanClearCompleted();

    public int RunningCount => RunningItems.Count;

    public int QueuedCount => QueuedItems.Count;

    public int CompletedCount => CompletedItems.Count;

    public int FailedCount => FailedItems.Count;

    public int CancelledCount => CancelledItems.Count;

    /// <summary>
    /// Two failed jobs and one cancelled job give an AttentionCount of 3.
    /// </summary>
    public int AttentionCount => FailedCount + CancelledCount;

    /// <summary>
    /// Only completed jobs count here; failed and cancelled jobs are counted in AttentionCount
    /// instead.
    /// </summary>
    public int FinishedCount => CompletedCount;

    public int TotalCount => QueueItems.Count;

    public string RunningLabel => localizationService.GetString("Queue.State.Running");

    public string QueuedLabel => localizationService.GetString("Queue.State.Queued");

    public string CompletedLabel => localizationService.GetString("Queue.State.Completed");

    /// <summary>
    /// Uses the same resource key as FailedSectionTitle.
    /// </summary>
    public string FailedLabel => localizationService.GetString("Queue.Section.Failed");

    public string AttentionLabel => localizationService.GetString("Queue.Summary.Attention");

    public string FinishedLabel => localizationService.GetString("Queue.Summary.Finished");

    public string SummaryTitle => localizationService.GetString("Queue.Summary.Title");

    public string SummaryDescription
    {
        get
        {
            // With no jobs at all, the empty-queue text is used and none of the counts are
            // formatted.
            if (!HasQueueItems)
            {
                return localizationService.GetString("Queue.Summary.EmptyDescription");
            }

            return CreateSummaryDescription();
        }
    }

    public string RunningSectionTitle => localizationService.GetString("Queue.Section.Running");

    public string QueuedSectionTitle => localizationService.GetString("Queue.Section.Queued");

    public string CompletedSectionTitle => localizationService.GetString("Queue.Section.Completed");

    public string FailedSectionTitle => localizationService.GetString("Queue.Section.Failed");

    public string CancelledSectionTitle => localizationService.GetString("Queue.Section.Cancelled");

    public string ClearCompletedLabel => localizationService.GetString("Queue.Action.ClearCompleted");

    public string CancelLabel => localizationService.GetString("Queue.Action.Cancel");

    public string RetryLabel => localizationService.GetString("Queue.Action.Retry");

    public string RetryUnavailableText => localizationService.GetString("Queue.Action.RetryUnavailable");

    public string OpenOutputFolderLabel => localizationService.GetString("Queue.Action.OpenOutputFolder");

    public string NextActionLabel => localizationService.GetString("Queue.Action.Next");

    public string StatusUpdateLabel => localizationService.GetString("Queue.StatusUpdate.Label");

    public string StartTaskLabel => localizationService.GetString("Queue.Action.StartTask");

    public string EmptyStartTaskLabel => localizationService.GetString("Queue.Action.StartFirstTask");

    public string StartAgainLabel => localizationService.GetString("Queue.Action.StartAgain");

    public string OutputFolderLabel => localizationService.GetString("Queue.OutputFolder.Label");

    public string EmptyQueueText => localizationService.GetString("Queue.Empty");

    /// <summary>
    /// Rebuilds the desired contents of all six collections from the service's current Items, then
    /// applies them with the smallest set of moves, inserts and removals.
    /// </summary>
    public void RefreshQueueItems()
    {
        HashSet<Guid> currentIds = batchQueueService.Items.Select(item => item.Id).ToHashSet();
        // Copying the stale keys with ToArray is required, because removing from the dictionary
        // while enumerating its Keys would throw.
        foreach (Guid staleId in itemViewModels.Keys.Where(id => !currentIds.Contains(id)).ToArray())
        {
            if (itemViewModels.Remove(staleId, out BatchQueueItemViewModel? staleItem))
            {
                staleItem.Dispose();
            }
        }

        var allItems = new List<BatchQueueItemViewModel>(batchQueueService.Items.Count);
        var running = new List<BatchQueueItemViewModel>();
        var queued = new List<BatchQueueItemViewModel>();
        var completed = new List<BatchQueueItemViewModel>();
        var failed = new List<BatchQueueItemViewModel>();
        var cancelled = new List<BatchQueueItemViewModel>();

        foreach (BatchQueueItem item in batchQueueService.Items)
        {
            // New jobs get a view model once; after that the cached instance is reused on every
            // refresh.
            if (!itemViewModels.TryGetValue(item.Id, out BatchQueueItemViewModel? viewModel))
            {
                viewModel = new BatchQueueItemViewModel(item, localizationService, fileShareService);
                itemViewModels.Add(item.Id, viewModel);
            }

            allItems.Add(viewModel);
            // A state not matched by any case still appears in QueueItems but in no bucket.
            switch (item.State)
            {
                case BatchQueueItemState.Running:
                    running.Add(viewModel);
                    break;
                case BatchQueueItemState.Queued:
                    queued.Add(viewModel);
                    break;
                case BatchQueueItemState.Completed:
                    completed.Add(viewModel);
                    break;
                case BatchQueueItemState.Failed:
                    failed.Add(viewModel);
                    break;
                case BatchQueueItemState.Cancelled:
                    cancelled.Add(viewModel);
                    break;
            }
        }

        // Only the finished buckets are re-sorted; running and queued rows keep the order of the
        // service's Items.
        completed.Sort(CompareTerminalHistoryItems);
        failed.Sort(CompareTerminalHistoryItems);
        cancelled.Sort(CompareTerminalHistoryItems);

        // The compound |= is used instead of || so every collection is synchronized even after an
        // earlier one reported a change.
        bool changed = SynchronizeCollection(QueueItems, allItems);
        changed |= SynchronizeCollection(RunningItems, running);
        changed |= SynchronizeCollection(QueuedItems, queued);
        changed |= SynchronizeCollection(CompletedItems, completed);
        changed |= SynchronizeCollection(FailedItems, failed);
        changed |= SynchronizeCollection(CancelledItems, cancelled);
        // Notifications and the CanExecute re-check are skipped when nothing moved, so repeated
        // ItemsChanged events with the same contents cause no rebinding.
        if (changed)
        {
            NotifyQueueSummaryChanged();
            ClearCompletedCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Every label getter reads the localization service on each access, so raising PropertyChanged
    /// is enough to pick up the new language.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        OnPropertyChanged(nameof(ClearCompletedLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(RetryLabel));
        OnPropertyChanged(nameof(RetryUnavailableText));
        OnPropertyChanged(nameof(OpenOutputFolderLabel));
        OnPropertyChanged(nameof(NextActionLabel));
        OnPropertyChanged(nameof(StatusUpdateLabel));
        OnPropertyChanged(nameof(StartTaskLabel));
        OnPropertyChanged(nameof(EmptyStartTaskLabel));
        OnPropertyChanged(nameof(StartAgainLabel));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(EmptyQueueText));
        OnPropertyChanged(nameof(SummaryTitle));
        OnPropertyChanged(nameof(SummaryDescription));
        OnPropertyChanged(nameof(RunningLabel));
        OnPropertyChanged(nameof(QueuedLabel));
        OnPropertyChanged(nameof(CompletedLabel));
        OnPropertyChanged(nameof(FailedLabel));
        OnPropertyChanged(nameof(AttentionLabel));
        OnPropertyChanged(nameof(FinishedLabel));
        OnPropertyChanged(nameof(RunningSectionTitle));
        OnPropertyChanged(nameof(QueuedSectionTitle));
        OnPropertyChanged(nameof(CompletedSectionTitle));
        OnPropertyChanged(nameof(FailedSectionTitle));
        OnPropertyChanged(nameof(CancelledSectionTitle));
        // QueueItems holds every row exactly once, so each row is refreshed once regardless of its
        // bucket.
        foreach (BatchQueueItemViewModel item in QueueItems)
        {
            item.Refresh();
        }
    }

    /// <summary>
    /// Only asks the service to cancel; the row moves to another bucket only after the service
    /// reports a change and the refresh runs.
    /// </summary>
    [RelayCommand]
    private void Cancel(BatchQueueItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        batchQueueService.RequestCancellation(item.Id);
    }

    [RelayCommand]
    private void OpenOutputFolder(BatchQueueItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // A null item is ignored; otherwise the service is asked to reveal the output for that job
        // Id.
        batchQueueService.RevealOutput(item.Id);
    }

    [RelayCommand]
    private async Task ShareOutputAsync(BatchQueueItemViewModel? item)
    {
        // Sharing needs exactly one output path that the share service accepts; otherwise the
        // command returns silently without a dialog.
        string? path = item?.SingleOutputPath;
        if (path is null || !fileShareService.CanShare(path))
        {
            return;
        }

        // The error dialog appears only when the share call itself reports failure.
        if (!await fileShareService.ShareFileAsync(path))
        {
            await dialogService.ShowErrorAsync(
                localizationService.GetString("Share.Error.Title"),
                localizationService.GetString("Share.Error.FileUnavailable"));
        }
    }

    [RelayCommand]
    private void StartTask()
    {
        // Does nothing when no navigation service was supplied.
        navigationService?.NavigateTo("dashboard");
    }

    /// <summary>
    /// CanExecute is re-evaluated after each refresh that changed the collections.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearCompleted))]
    private void ClearCompleted()
    {
        // The collections are not touched here; they change only when RefreshQueueItems runs
        // again.
        batchQueueService.ClearCompleted();
    }

    private bool CanClearCompleted()
    {
        // True when at least one job is completed, failed or cancelled; running and queued jobs
        // never enable clearing.
        return batchQueueService.Items.Any(item => item.State is
            BatchQueueItemState.Completed or
            BatchQueueItemState.Failed or
            BatchQueueItemState.Cancelled);
    }

    private void OnBatchQueueItemsChanged(object? sender, EventArgs e)
    {
        queueRefreshDispatcher.RunOrSchedule(RefreshQueueItems);
    }

    /// <summary>
    /// Must list every derived count, flag and the summary, since none of them raise notifications
    /// on their own.
    /// </summary>
    private void NotifyQueueSummaryChanged()
    {
        OnPropertyChanged(nameof(HasQueueItems));
        OnPropertyChanged(nameof(HasRunningJobs));
        OnPropertyChanged(nameof(HasQueuedJobs));
        OnPropertyChanged(nameof(HasActiveJobs));
        OnPropertyChanged(nameof(HasCompletedJobs));
        OnPropertyChanged(nameof(HasFailedJobs));
        OnPropertyChanged(nameof(HasCancelledJobs));
        OnPropertyChanged(nameof(CanClearCompletedItems));
        OnPropertyChanged(nameof(RunningCount));
        OnPropertyChanged(nameof(QueuedCount));
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(FailedCount));
        OnPropertyChanged(nameof(CancelledCount));
        OnPropertyChanged(nameof(AttentionCount));
        OnPropertyChanged(nameof(FinishedCount));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(SummaryDescription));
    }

    /// <summary>
    /// Walks the desired list in order, keeping the target row at each index by leaving it, moving
    /// it from later on, or inserting it, then trims the tail. Example: collection A,B,C with
    /// desired C,A: at index 0 C is moved from 2 to 0 giving C,A,B; index 1 already holds A; B is
    /// then removed from the end. Returns true.
    /// </summary>
    private static bool SynchronizeCollection(
        ObservableCollection<BatchQueueItemViewModel> collection,
        IReadOnlyList<BatchQueueItemViewModel> desiredItems)
    {
        bool changed = false;
        for (int index = 0; index < desiredItems.Count; index++)
        {
            BatchQueueItemViewModel desiredItem = desiredItems[index];
            // The bounds check guards against a collection that is still shorter than the desired
            // list.
            if (index < collection.Count && ReferenceEquals(collection[index], desiredItem))
            {
                continue;
            }

            int currentIndex = collection.IndexOf(desiredItem);
            if (currentIndex >= 0)
            {
                collection.Move(currentIndex, index);
            }
            else
            {
                collection.Insert(index, desiredItem);
            }

            changed = true;
        }

        // After the loop the first desiredItems.Count positions hold exactly the desired rows, so
        // anything beyond them can be removed from the end.
        while (collection.Count > desiredItems.Count)
        {
            collection.RemoveAt(collection.Count - 1);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Orders finished jobs with a completion time before those without, newer completion first,
    /// then newer queue time first, then ascending Id, so equal timestamps still give a stable
    /// order.
    /// </summary>
    private static int CompareTerminalHistoryItems(
        BatchQueueItemViewModel left,
        BatchQueueItemViewModel right)
    {
        DateTimeOffset? leftCompleted = left.Item.CompletedAtUtc;
        DateTimeOffset? rightCompleted = right.Item.CompletedAtUtc;
        if (leftCompleted.HasValue != rightCompleted.HasValue)
        {
            // Negative puts left first, so the job that has a completion time comes before the one
            // without.
            return leftCompleted.HasValue ? -1 : 1;
        }

        if (leftCompleted.HasValue)
        {
            // Comparing right to left reverses the order: if left completed later, the result is
            // negative and left is listed first.
            int completedComparison = rightCompleted!.Value.CompareTo(leftCompleted.Value);
            if (completedComparison != 0)
            {
                return completedComparison;
            }
        }

        int queuedComparison = right.Item.QueuedAtUtc.CompareTo(left.Item.QueuedAtUtc);
        // The Id comparison only breaks ties when both timestamps are equal.
        return queuedComparison == 0
            ? left.Id.CompareTo(right.Id)
            : queuedComparison;
    }

    /// <summary>
    /// Picks one sentence by precedence: running jobs first, then jobs needing attention, then
    /// completed jobs, then the total. Example: 1 running, 2 queued and 1 failed gives the running
    /// text with 1, 2 and 1; with nothing running, no failures and 3 completed, the finished text
    /// with 3 is used.
    /// </summary>
    private string CreateSummaryDescription()
    {
        if (HasRunningJobs)
        {
            return localizationService.Format(
                "Queue.Summary.RunningDescription",
                RunningCount,
                QueuedCount,
                AttentionCount);
        }

        if (AttentionCount > 0)
        {
            return localizationService.Format(
                "Queue.Summary.AttentionDescription",
                AttentionCount);
        }

        if (CompletedCount > 0)
        {
            return localizationService.Format(
                "Queue.Summary.FinishedDescription",
                CompletedCount);
        }

        // Reached when no job is running, failed, cancelled or completed, such as when only queued
        // jobs remain.
        return localizationService.Format("Queue.Summary.Description", TotalCount);
    }
}
