/*
 * Declares the contract for a queue of batch jobs: a caller enqueues an item, then passes that
 * item's Guid to the start, progress, complete, fail and cancel calls. ItemsChanged signals
 * changes to Items.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IBatchQueueService
{
    IReadOnlyList<BatchQueueItem> Items { get; }

    event EventHandler? ItemsChanged;

    BatchQueueItem Enqueue(string title, string? outputFolder = null, int? fileCount = null);

    bool RegisterCancellation(Guid id, Action requestCancellation);

    bool RequestCancellation(Guid id);

    bool Start(Guid id);

    bool ReportProgress(Guid id, double percentComplete, string? currentPhase = null, bool isIndeterminate = false);

    bool Complete(Guid id, string statusMessage, IReadOnlyList<string>? outputPaths = null);

    bool Fail(Guid id, string statusMessage);

    bool Cancel(Guid id);

    bool OpenOutputFolder(Guid id);

    void ClearCompleted();

    /// <summary>
    /// This default interface method gives every implementer RevealOutput as a plain call to
    /// OpenOutputFolder, unless the implementer overrides it.
    /// </summary>
    bool RevealOutput(Guid id) => OpenOutputFolder(id);
}
