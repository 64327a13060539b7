/*
 * Wraps one BatchQueueItem for a queue list and turns its state, progress, messages and output
 * paths into localized text, flags and accessibility strings. Each displayed value is computed
 * from Item when it is read, so a change notification only tells bindings to read it again. The
 * constructor subscribes to the item's PropertyChanged. On the thread the dispatcher gate accepts,
 * OnItemPropertyChanged raises notifications only for the properties that depend on the changed
 * item property; from any other thread it hands the whole Refresh to the gate. Dispose
 * unsubscribes and sets a flag that makes later item events do nothing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class BatchQueueItemViewModel : BaseViewModel, IDisposable
{
    private readonly ILocalizationService localizationService;
    private readonly IFileShareService fileShareService;
    /// <summary>
    /// Each instance has its own gate; its CheckAccess decides whether an item event can raise
    /// notifications directly.
    /// </summary>
    private readonly UiDispatcherGate itemRefreshDispatcher = new();
    private bool isDisposed;

    public BatchQueueItemViewModel(
        BatchQueueItem item,
        ILocalizationService localizationService,
        IFileShareService? fileShareService = null)
    {
        Item = item;
        this.localizationService = localizationService;
        // When no share service is passed in, the shared Windows implementation is used.
        this.fileShareService = fileShareService ?? WindowsFileShareService.Shared;
        // The item keeps a reference to this view model through this handler until Dispose removes
        // it.
        Item.PropertyChanged += OnItemPropertyChanged;
    }

    public BatchQueueItem Item { get; }

    public Guid Id => Item.Id;

    public string Title => Item.Title;

    public string DisplayName => Title;

    /// <summary>
    /// A null, empty or whitespace folder shows the localized "none" text instead of a blank.
    /// </summary>
    public string OutputFolder => string.IsNullOrWhiteSpace(Item.OutputFolder)
        ? localizationService.GetString("Queue.OutputFolder.None")
        : Item.OutputFolder!;

    public string DetailMessage
    {
        get
        {
            // While a cancellation is pending on a running item, the localized cancel text plus an
            // ellipsis replaces any status message.
            if (Item.CancellationRequested && Item.State == BatchQueueItemState.Running)
            {
                return localizationService.GetString("Common.Cancel") + "…";
            }

            // The message is trimmed before the generic check, so " Running. " becomes "Running.",
            // counts as generic and is replaced by the state's localized detail text.
            var statusMessage = Item.StatusMessage?.Trim();
            return string.IsNullOrWhiteSpace(statusMessage) || IsGenericStatusMessage(statusMessage)
                ? StatusDetailText
                : statusMessage;
        }
    }

    /// <summary>
    /// Same priority as DetailMessage: cancel text first, then a non-generic phase, else
    /// ProgressText. Unlike DetailMessage, the phase is not trimmed before the generic check.
    /// </summary>
    public string CurrentPhase => Item.CancellationRequested && Item.State == BatchQueueItemState.Running
        ? localizationService.GetString("Common.Cancel") + "…"
        : !string.IsNullOrWhiteSpace(Item.CurrentPhase) && !IsGenericStatusMessage(Item.CurrentPhase!)
            ? Item.CurrentPhase!
            : ProgressText;

    /// <summary>
    /// A null, zero or negative count gives false.
    /// </summary>
    public bool HasFileCount => Item.FileCount is > 0;

    /// <summary>
    /// A count of 1 gets the singular text and a count above 1 the formatted plural. A null, zero
    /// or negative count gives an empty string, which the accessible texts then drop.
    /// </summary>
    public string FileCountText => Item.FileCount switch
    {
        1 => localizationService.GetString("Queue.FileCount.One"),
        > 1 => localizationService.Format("Queue.FileCount.Many", Item.FileCount.Value),
        _ => string.Empty
    };

    /// <summary>
    /// The pattern is checked first, then the flag: only a queued or running item with no
    /// cancellation already requested can be cancelled.
    /// </summary>
    public bool CanCancel => Item.State is BatchQueueItemState.Queued or BatchQueueItemState.Running
        && !Item.CancellationRequested;

    public bool CanOpenOutputFolder => !string.IsNullOrWhiteSpace(Item.OutputFolder)
        && Item.State is BatchQueueItemState.Completed or BatchQueueItemState.Cancelled or BatchQueueItemState.Failed;

    /// <summary>
    /// The list pattern matches exactly one element. A null, empty or multi-element list gives
    /// null.
    /// </summary>
    public string? SingleOutputPath => Item.OutputPaths switch
    {
        [var outputPath] => outputPath,
        _ => null
    };

    /// <summary>
    /// Short-circuiting means CanShare is only called with a non-null path from a completed item.
    /// </summary>
    public bool CanShareOutput => Item.State == BatchQueueItemState.Completed
        && SingleOutputPath != null
        && fileShareService.CanShare(SingleOutputPath);

    public bool CanShowRetry => Item.State is BatchQueueItemState.Failed or BatchQueueItemState.Cancelled;

    public bool CanRetry => false;

    public bool CanReturnToStart => Item.State is BatchQueueItemState.Failed or BatchQueueItemState.Cancelled;

    public bool HasOutputFolder => !string.IsNullOrWhiteSpace(Item.OutputFolder);

    public bool IsIndeterminate => Item.State == BatchQueueItemState.Running && Item.IsIndeterminate;

    public bool ShowsLiveProgress => Item.State == BatchQueueItemState.Running;

    public bool ShowsRecoveryHint => Item.State is BatchQueueItemState.Failed or BatchQueueItemState.Cancelled;

    /// <summary>
    /// A running item shows its raw percentage, and every finished state shows a full bar whatever
    /// the outcome. Values outside the enum fall back to 0.
    /// </summary>
    public double ProgressValue => Item.State switch
    {
        BatchQueueItemState.Queued => 0,
        BatchQueueItemState.Running => Item.PercentComplete,
        BatchQueueItemState.Completed => 100,
        BatchQueueItemState.Failed => 100,
        BatchQueueItemState.Cancelled => 100,
        _ => 0
    };

    public string ProgressText => Item.State switch
    {
        BatchQueueItemState.Queued => localizationService.GetString("Queue.Progress.Queued"),
        BatchQueueItemState.Running => localizationService.GetString("Queue.Progress.Running"),
        BatchQueueItemState.Completed => localizationService.GetString("Queue.Progress.Completed"),
        BatchQueueItemState.Failed => localizationService.GetString("Queue.Progress.Failed"),
        BatchQueueItemState.Cancelled => localizationService.GetString("Queue.Progress.Cancelled"),
        _ => localizationService.GetString("Queue.Progress.Queued")
    };

    /// <summary>
    /// Math.Round rounds to even by default, so 42.5 shows as 42 and 43.5 as 44.
    /// </summary>
    public string ProgressLineText => Item.State == BatchQueueItemState.Running
        ? Item.IsIndeterminate
            ? localizationService.GetString("Queue.Progress.Running")
            : localizationService.Format("Queue.Progress.RunningPercent", Math.Round(Item.PercentComplete))
        : ProgressText;

    /// <summary>
    /// Null entries (the progress line when the item is not running) and blank strings are dropped
    /// before joining with ". ". A completed item gives "title. state. detail".
    /// </summary>
    public string ProgressAccessibleText => string.Join(". ", new[]
    {
        DisplayName,
        StateText,
        ShowsLiveProgress ? ProgressLineText : null,
        DetailMessage
    }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Unlike ProgressAccessibleText, this leaves out the title and removes repeated strings. When
    /// the detail text equals another entry under the current culture, only the first one stays.
    /// </summary>
    public string AccessibleStatusText => string.Join(
        ". ",
        new[]
        {
            StateText,
            ShowsLiveProgress ? ProgressLineText : null,
            FileCountText,
            DetailMessage
        }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCulture));

    public string CancelAccessibleText => localizationService.GetString("Queue.Action.Cancel") + ": " + DisplayName;

    public string StartAgainAccessibleText => localizationService.GetString("Queue.Action.StartAgain") + ": " + DisplayName;

    public string OpenOutputFolderAccessibleText => localizationService.GetString("Queue.Action.OpenOutputFolder") + ": " + DisplayName;

    public string ActionHintText => Item.State switch
    {
        BatchQueueItemState.Queued => localizationService.GetString("Queue.Hint.Queued"),
        BatchQueueItemState.Running => localizationService.GetString("Queue.Hint.Running"),
        BatchQueueItemState.Completed => localizationService.GetString("Queue.Hint.Completed"),
        BatchQueueItemState.Failed => localizationService.GetString("Queue.Hint.Failed"),
        BatchQueueItemState.Cancelled => localizationService.GetString("Queue.Hint.Cancelled"),
        _ => string.Empty
    };

    public string StatusDetailText => Item.State switch
    {
        BatchQueueItemState.Queued => localizationService.GetString("Queue.Detail.Queued"),
        BatchQueueItemState.Running => localizationService.GetString("Queue.Detail.Running"),
        BatchQueueItemState.Completed => localizationService.GetString("Queue.Detail.Completed"),
        BatchQueueItemState.Failed => localizationService.GetString("Queue.Detail.Failed"),
        BatchQueueItemState.Cancelled => localizationService.GetString("Queue.Detail.Cancelled"),
        _ => localizationService.GetString("Queue.Detail.Queued")
    };

    public string StateText => Item.State switch
    {
        BatchQueueItemState.Queued => localizationService.GetString("Queue.State.Queued"),
        BatchQueueItemState.Running => localizationService.GetString("Queue.State.Running"),
        BatchQueueItemState.Completed => localizationService.GetString("Queue.State.Completed"),
        BatchQueueItemState.Failed => localizationService.GetString("Queue.State.Failed"),
        BatchQueueItemState.Cancelled => localizationService.GetString("Queue.State.Cancelled"),
        _ => localizationService.GetString("Queue.State.Queued")
    };

    public string StatusText => StateText;

    /// <summary>
    /// Raises notifications for every derived property except Id, Title and DisplayName. It is used
    /// when State changes and when an event arrives off the gate's thread, where the changed name
    /// is not passed on.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(DetailMessage));
        OnPropertyChanged(nameof(CurrentPhase));
        OnPropertyChanged(nameof(HasFileCount));
        OnPropertyChanged(nameof(FileCountText));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanOpenOutputFolder));
        OnPropertyChanged(nameof(SingleOutputPath));
        OnPropertyChanged(nameof(CanShareOutput));
        OnPropertyChanged(nameof(CanShowRetry));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(CanReturnToStart));
        OnPropertyChanged(nameof(HasOutputFolder));
        OnPropertyChanged(nameof(IsIndeterminate));
        OnPropertyChanged(nameof(ShowsLiveProgress));
        OnPropertyChanged(nameof(ShowsRecoveryHint));
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(ProgressLineText));
        OnPropertyChanged(nameof(ProgressAccessibleText));
        OnPropertyChanged(nameof(AccessibleStatusText));
        OnPropertyChanged(nameof(CancelAccessibleText));
        OnPropertyChanged(nameof(StartAgainAccessibleText));
        OnPropertyChanged(nameof(OpenOutputFolderAccessibleText));
        OnPropertyChanged(nameof(ActionHintText));
        OnPropertyChanged(nameof(StatusDetailText));
        OnPropertyChanged(nameof(OutputFolder));
    }

    /// <summary>
    /// Safe to call twice; the second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
        Item.PropertyChanged -= OnItemPropertyChanged;
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (isDisposed)
        {
            return;
        }

        // On the accepted thread only the dependent properties are raised. Otherwise the property
        // name is dropped and a full Refresh goes through the gate.
        if (itemRefreshDispatcher.CheckAccess())
        {
            RefreshChangedProperty(e.PropertyName);
            return;
        }

        itemRefreshDispatcher.RunOrSchedule(Refresh);
    }

    /// <summary>
    /// Maps one item property name to the view properties derived from it. Any other name,
    /// including FileCount and OutputFolder, raises nothing here.
    /// </summary>
    private void RefreshChangedProperty(string? propertyName)
    {
        if (isDisposed)
        {
            return;
        }

        switch (propertyName)
        {
            // Almost every derived value switches on State, so a state change refreshes
            // everything.
            case nameof(BatchQueueItem.State):
                Refresh();
                break;
            case nameof(BatchQueueItem.StatusMessage):
                OnPropertyChanged(nameof(DetailMessage));
                OnPropertyChanged(nameof(ProgressAccessibleText));
                OnPropertyChanged(nameof(AccessibleStatusText));
                break;
            case nameof(BatchQueueItem.CurrentPhase):
                OnPropertyChanged(nameof(CurrentPhase));
                OnPropertyChanged(nameof(ProgressAccessibleText));
                OnPropertyChanged(nameof(AccessibleStatusText));
                break;
            case nameof(BatchQueueItem.PercentComplete):
                OnPropertyChanged(nameof(ProgressValue));
                OnPropertyChanged(nameof(ProgressLineText));
                OnPropertyChanged(nameof(ProgressAccessibleText));
                OnPropertyChanged(nameof(AccessibleStatusText));
                break;
            case nameof(BatchQueueItem.IsIndeterminate):
                OnPropertyChanged(nameof(IsIndeterminate));
                OnPropertyChanged(nameof(ProgressLineText));
                OnPropertyChanged(nameof(ProgressAccessibleText));
                OnPropertyChanged(nameof(AccessibleStatusText));
                break;
            // A cancellation request changes CanCancel and replaces the detail and phase texts
            // with the cancel text.
            case nameof(BatchQueueItem.CancellationRequested):
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(DetailMessage));
                OnPropertyChanged(nameof(CurrentPhase));
                OnPropertyChanged(nameof(ProgressAccessibleText));
                OnPropertyChanged(nameof(AccessibleStatusText));
                break;
            // The output list decides SingleOutputPath, and through it whether sharing is offered.
            case nameof(BatchQueueItem.OutputPaths):
                OnPropertyChanged(nameof(SingleOutputPath));
                OnPropertyChanged(nameof(CanShareOutput));
                break;
        }
    }

    /// <summary>
    /// Case-insensitive exact matches, each with its trailing period: "running." counts as generic,
    /// but "Running" without the period and "Running now." do not.
    /// </summary>
    private static bool IsGenericStatusMessage(string statusMessage)
    {
        return statusMessage.Equals("Queued.", StringComparison.OrdinalIgnoreCase)
            || statusMessage.Equals("Running.", StringComparison.OrdinalIgnoreCase)
            || statusMessage.Equals("Starting.", StringComparison.OrdinalIgnoreCase)
            || statusMessage.Equals("Completed.", StringComparison.OrdinalIgnoreCase)
            || statusMessage.Equals("Failed.", StringComparison.OrdinalIgnoreCase)
            || statusMessage.Equals("Cancelled.", StringComparison.OrdinalIgnoreCase);
    }
}
