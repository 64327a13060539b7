/*
 * Keeps an observable list of batch runs and moves each one from Queued to Running and then to
 * exactly one of Completed, Failed or Cancelled. Callers drive it by id. Enqueue adds an item,
 * Start and ReportProgress update a running item, and Complete, Fail or Cancel end it.
 * RegisterCancellation and RequestCancellation pair a runner's stop callback with a cancel
 * request, whichever comes first. Every public method returns false for unknown ids or invalid
 * states instead of throwing. Each change raises ItemsChanged, and ClearCompleted drops finished
 * items together with their index and callback entries.
 */
using System.Collections.ObjectModel;
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Tracks high-level batch runs without retaining child-file state or subscribing to Infrastructure.
/// </summary>
public sealed class BatchQueueService : IBatchQueueService
{
    /// <summary>
    /// Falls back to ShellOutputFolderLauncher when none is supplied.
    /// </summary>
    private readonly IOutputFolderLauncher outputFolderLauncher;
    private readonly ObservableCollection<BatchQueueItem> items = new();
    /// <summary>
    /// Kept in step with items by Enqueue and ClearCompleted so Find can look up items without
    /// scanning the list.
    /// </summary>
    private readonly Dictionary<Guid, BatchQueueItem> itemsById = new();
    /// <summary>
    /// Holds at most one callback per unfinished item; an entry is removed when it is invoked or
    /// when the item ends, so RequestCancellation calls it at most once.
    /// </summary>
    private readonly Dictionary<Guid, Action> cancellationCallbacks = new();

    public BatchQueueService(IOutputFolderLauncher? outputFolderLauncher = null)
    {
        this.outputFolderLauncher = outputFolderLauncher ?? new ShellOutputFolderLauncher();
    }

    /// <inheritdoc />
    public IReadOnlyList<BatchQueueItem> Items => items;

    /// <inheritdoc />
    public event EventHandler? ItemsChanged;

    /// <inheritdoc />
    public BatchQueueItem Enqueue(string title, string? outputFolder = null, int? fileCount = null)
    {
        // New items start determinate at 0%; Start switches them to indeterminate until the first
        // progress report.
        var item = new BatchQueueItem(title, outputFolder, fileCount)
        {
            StatusMessage = "Queued.",
            CurrentPhase = "Queued.",
            PercentComplete = 0,
            IsIndeterminate = false
        };
        items.Add(item);
        itemsById[item.Id] = item;
        NotifyItemsChanged();
        return item;
    }

    /// <inheritdoc />
    public bool RegisterCancellation(Guid id, Action requestCancellation)
    {
        ArgumentNullException.ThrowIfNull(requestCancellation);

        var item = Find(id);
        // Finished items refuse callbacks, so the runner learns it has nothing to register.
        if (item is null || item.State is BatchQueueItemState.Completed or BatchQueueItemState.Failed or BatchQueueItemState.Cancelled)
        {
            return false;
        }

        // If cancellation was requested before the runner registered, the callback is invoked at
        // once instead of stored, so a late registrant still stops; exceptions it throws are
        // swallowed.
        if (item.CancellationRequested)
        {
            try { requestCancellation(); } catch { }
            return true;
        }

        cancellationCallbacks[id] = requestCancellation;
        return true;
    }

    /// <inheritdoc />
    public bool RequestCancellation(Guid id)
    {
        var item = Find(id);
        if (item is null || item.State is BatchQueueItemState.Completed or BatchQueueItemState.Failed or BatchQueueItemState.Cancelled)
        {
            return false;
        }

        // A repeat request returns false and does not call the callback again.
        if (item.CancellationRequested)
        {
            return false;
        }

        item.CancellationRequested = true;
        // A queued item has no runner yet, so it is cancelled outright and reaches the terminal
        // state at once.
        if (item.State == BatchQueueItemState.Queued)
        {
            return Cancel(id);
        }

        // Removed before it is invoked so it cannot run twice; its exceptions are swallowed.
        if (cancellationCallbacks.Remove(id, out var requestCancellation))
        {
            try { requestCancellation(); } catch { }
        }

        // The item stays Running until its runner reports Cancel, Fail or Complete.
        item.StatusMessage = "Cancellation requested.";
        item.CurrentPhase = "Stopping.";
        NotifyItemsChanged();
        return true;
    }

    /// <inheritdoc />
    public bool Start(Guid id)
    {
        var item = Find(id);
        // Only Queued items can start, so a second Start call or a Start after cancellation
        // returns false.
        if (item is null || item.State != BatchQueueItemState.Queued)
        {
            return false;
        }

        item.State = BatchQueueItemState.Running;
        item.StartedAtUtc = DateTimeOffset.UtcNow;
        item.StatusMessage = "Running.";
        item.CurrentPhase = "Starting.";
        item.PercentComplete = 0;
        item.IsIndeterminate = true;
        NotifyItemsChanged();
        return true;
    }

    /// <inheritdoc />
    public bool ReportProgress(Guid id, double percentComplete, string? currentPhase = null, bool isIndeterminate = false)
    {
        var item = Find(id);
        if (item is null || item.State != BatchQueueItemState.Running)
        {
            return false;
        }

        // Queue snapshots can be coalesced or arrive slightly late; keep the visible value monotonic.
        item.PercentComplete = Math.Max(item.PercentComplete, Math.Clamp(percentComplete, 0, 100));
        // Unlike the percentage, the indeterminate flag follows each report as sent: after reports
        // of 60 and then 55, the percentage stays at 60 while the flag takes the second report's
        // value.
        item.IsIndeterminate = isIndeterminate;
        // After a cancel request, phase text is ignored so "Stopping." stays visible, though
        // percentages still apply.
        if (!item.CancellationRequested && !string.IsNullOrWhiteSpace(currentPhase))
        {
            item.CurrentPhase = currentPhase;
            item.StatusMessage = currentPhase;
        }

        NotifyItemsChanged();
        return true;
    }

    /// <inheritdoc />
    public bool Complete(Guid id, string statusMessage, IReadOnlyList<string>? outputPaths = null)
    {
        var item = Find(id);
        // Only Running items can complete, so a queued item must be started first.
        if (item is null || item.State != BatchQueueItemState.Running)
        {
            return false;
        }

        item.State = BatchQueueItemState.Completed;
        item.CompletedAtUtc = DateTimeOffset.UtcNow;
        item.StatusMessage = string.IsNullOrWhiteSpace(statusMessage) ? "Completed." : statusMessage;
        item.CurrentPhase = "Completed.";
        item.PercentComplete = 100;
        item.IsIndeterminate = false;
        // Blank entries are dropped and duplicates are removed case-insensitively: ["out\a.txt",
        // "OUT\A.TXT", ""] becomes ["out\a.txt"].
        item.OutputPaths = (outputPaths ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        cancellationCallbacks.Remove(id);
        NotifyItemsChanged();
        return true;
    }

    /// <inheritdoc />
    public bool Fail(Guid id, string statusMessage)
    {
        var item = Find(id);
        // Unlike Complete, Fail also accepts a Queued item.
        if (item is null || item.State is BatchQueueItemState.Completed or BatchQueueItemState.Failed or BatchQueueItemState.Cancelled)
        {
            return false;
        }

        item.State = BatchQueueItemState.Failed;
        item.CompletedAtUtc = DateTimeOffset.UtcNow;
        item.StatusMessage = string.IsNullOrWhiteSpace(statusMessage) ? "Failed." : statusMessage;
        item.CurrentPhase = "Failed.";
        // Every terminal state shows 100% so the bar reads as finished; State tells which outcome
        // occurred.
        item.PercentComplete = 100;
        item.IsIndeterminate = false;
        cancellationCallbacks.Remove(id);
        NotifyItemsChanged();
        return true;
    }

    /// <inheritdoc />
    public bool Cancel(Guid id)
    {
        var item = Find(id);
        // Accepts Queued or Running items; any stored callback is discarded without being called,
        // because only RequestCancellation invokes it.
        if (item is null || item.State is BatchQueueItemState.Completed or BatchQueueItemState.Failed or BatchQueueItemState.Cancelled)
        {
            return false;
        }

        item.CancellationRequested = true;
        item.State = BatchQueueItemState.Cancelled;
        item.CompletedAtUtc = DateTimeOffset.UtcNow;
        item.StatusMessage = "Cancelled.";
        item.CurrentPhase = "Cancelled.";
        item.PercentComplete = 100;
        item.IsIndeterminate = false;
        cancellationCallbacks.Remove(id);
        NotifyItemsChanged();
        return true;
    }

    /// <inheritdoc />
    public bool OpenOutputFolder(Guid id)
    {
        var item = Find(id);
        // Returns false when the id is unknown or the item has no OutputFolder.
        return item?.OutputFolder is not null && outputFolderLauncher.OpenFolder(item.OutputFolder);
    }

    /// <inheritdoc />
    public bool RevealOutput(Guid id)
    {
        var item = Find(id);
        if (item is null)
        {
            return false;
        }

        // Keeps only paths that exist on disk at the time of the call.
        var existingOutputs = item.OutputPaths
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Exactly one existing file is revealed directly; with none, several, or a failed reveal,
        // the code falls through to opening a folder.
        if (existingOutputs.Length == 1 && outputFolderLauncher.RevealFile(existingOutputs[0]))
        {
            return true;
        }

        // Multi-file conversions have several outputs; always show a concrete path that exists.
        var folder = item.OutputFolder
            ?? existingOutputs.Select(Path.GetDirectoryName).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        return folder is not null && outputFolderLauncher.OpenFolder(folder);
    }

    /// <inheritdoc />
    public void ClearCompleted()
    {
        // The matches are copied with ToArray so that removing from items does not change the
        // sequence being enumerated; ItemsChanged is raised even when nothing was removed.
        foreach (var item in items.Where(item => item.State is BatchQueueItemState.Completed or BatchQueueItemState.Failed or BatchQueueItemState.Cancelled).ToArray())
        {
            items.Remove(item);
            itemsById.Remove(item.Id);
            cancellationCallbacks.Remove(item.Id);
        }

        NotifyItemsChanged();
    }

    /// <summary>
    /// Returns null for unknown or cleared ids, which each public method turns into a false result.
    /// </summary>
    private BatchQueueItem? Find(Guid id) => itemsById.GetValueOrDefault(id);

    /// <summary>
    /// Raised synchronously on the calling thread with empty args, so handlers must re-read Items
    /// to learn what changed.
    /// </summary>
    private void NotifyItemsChanged() => ItemsChanged?.Invoke(this, EventArgs.Empty);
}
