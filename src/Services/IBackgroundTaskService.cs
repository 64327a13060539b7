/*
 * Callers hand RunAsync a titled operation that gets a progress sink and a cancellation token and
 * returns an OperationResult; CancelCurrent targets the current run.
 */
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>Runs long operations and keeps their task history.</summary>
public interface IBackgroundTaskService
{
    IReadOnlyList<BackgroundTaskRecord> History { get; }

    bool HasRunningTask { get; }

    Task<OperationResult> RunAsync(
        string title,
        Func<IProgress<ProgressInfo>, CancellationToken, Task<OperationResult>> operation,
        CancellationToken cancellationToken = default);

    void CancelCurrent();
}
