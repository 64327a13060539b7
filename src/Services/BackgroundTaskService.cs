/*
 * Runs one caller-supplied asynchronous operation at a time as a tracked task and turns its
 * outcome into an OperationResult instead of letting exceptions escape. RunAsync puts a Running
 * record at the front of History and makes it CurrentTask. It feeds progress reports into that
 * record and maps success, cancellation or an exception onto the record's final state through
 * ApplyResult. CancelCurrent reaches the run through the shared currentTaskCancellation field,
 * which RunAsync sets at the start and clears when it finishes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroFen.Models;

namespace BraroFen.Services;

/// <summary>
/// Runs long operations while retaining an in-memory task history.
/// </summary>
public sealed partial class BackgroundTaskService : ObservableObject, IBackgroundTaskService
{
    private readonly IAppLogger logger;
    private readonly ILocalizationService? localizationService;
    /// <summary>
    /// Newest first, because RunAsync inserts at index 0; nothing in this class removes records.
    /// </summary>
    private readonly ObservableCollection<BackgroundTaskRecord> history = new();
    /// <summary>
    /// Holds the linked source of the most recently started run, which is the only run
    /// CancelCurrent can reach; null once that run has finished.
    /// </summary>
    private CancellationTokenSource? currentTaskCancellation;

    /// <summary>
    /// The generated CurrentTask property also raises a change notification for HasRunningTask.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRunningTask))]
    private BackgroundTaskRecord? currentTask;

    public BackgroundTaskService(
        IAppLogger? logger = null,
        ILocalizationService? localizationService = null)
    {
        // Defaults to NullAppLogger.Instance so the failure path can always call WriteAsync
        // without a null check.
        this.logger = logger ?? NullAppLogger.Instance;
        // May stay null; RunAsync then uses its built-in English messages.
        this.localizationService = localizationService;
    }

    /// <inheritdoc />
    public IReadOnlyList<BackgroundTaskRecord> History => history;

    /// <inheritdoc />
    public bool HasRunningTask => CurrentTask?.State == BackgroundTaskState.Running;

    /// <inheritdoc />
    public async Task<OperationResult> RunAsync(
        string title,
        Func<IProgress<ProgressInfo>, CancellationToken, Task<OperationResult>> operation,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("A task title is required.", nameof(title));
        }

        ArgumentNullException.ThrowIfNull(operation);

        // Linked, so either the caller's token or CancelCurrent cancels the token passed to the
        // operation; it is disposed only after the finally block has detached it from the field.
        using var taskCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var record = new BackgroundTaskRecord(title)
        {
            State = BackgroundTaskState.Running,
            StatusMessage = "Starting."
        };
        history.Insert(0, record);
        CurrentTask = record;
        currentTaskCancellation = taskCancellation;

        // Progress<T> may run its handler later, on a captured context or the thread pool, so a
        // report can arrive after the operation has returned; the gate and flag drop such reports
        // so they cannot overwrite the final status.
        var progressGate = new object();
        var acceptsProgress = true;
        var reporter = new Progress<ProgressInfo>(info =>
        {
            lock (progressGate)
            {
                if (!acceptsProgress)
                {
                    return;
                }

                // Slow batch jobs report broad phases; never let a delayed update move progress backward.
                record.PercentComplete = Math.Max(
                    record.PercentComplete,
                    Math.Clamp(info.PercentComplete, 0, 100));
                // A blank message keeps the previous status: reports (40, "Scanning") then (30,
                // "") leave 40% and "Scanning", and a report of 150 is clamped to 100.
                record.StatusMessage = string.IsNullOrWhiteSpace(info.Message)
                    ? record.StatusMessage
                    : info.Message;
            }
        });

        try
        {
            var result = await operation(reporter, taskCancellation.Token);
            // The flag is closed before ApplyResult so a queued report cannot replace the result's
            // status text.
            lock (progressGate)
            {
                acceptsProgress = false;
            }

            ApplyResult(record, result);
            return result;
        }
        catch (OperationCanceledException) when (taskCancellation.IsCancellationRequested)
        {
            lock (progressGate)
            {
                acceptsProgress = false;
            }

            // Only cancellation through the linked token lands here; an OperationCanceledException
            // from any other token falls to the general catch and is recorded as a failure.
            var cancelled = OperationResult.UserCancelled(
                localizationService?.GetString("Validation.OperationCancelled") ?? "The operation was cancelled.");
            ApplyResult(record, cancelled);
            return cancelled;
        }
        catch (Exception exception)
        {
            lock (progressGate)
            {
                acceptsProgress = false;
            }

            // Logged with CancellationToken.None so a cancelled caller token cannot stop the error
            // from being written; the logger's return value is carried into the failure result.
            var logMessage = await logger.WriteAsync(
                AppLogLevel.Error,
                "Background task failed.",
                exception,
                new Dictionary<string, string> { ["TaskTitle"] = title },
                CancellationToken.None);
            var failure = OperationResult.UnexpectedError(
                localizationService?.GetString("Validation.OperationFailedNoOriginalsChanged")
                ?? "The operation failed. No original files were changed.",
                logMessage);
            ApplyResult(record, failure);
            return failure;
        }
        finally
        {
            lock (progressGate)
            {
                acceptsProgress = false;
            }

            record.CompletedAtUtc = DateTimeOffset.UtcNow;
            // Cleared only if no overlapping RunAsync call has replaced it, so a newer run stays
            // current and cancellable.
            if (ReferenceEquals(CurrentTask, record))
            {
                CurrentTask = null;
            }

            if (ReferenceEquals(currentTaskCancellation, taskCancellation))
            {
                currentTaskCancellation = null;
            }
        }
    }

    /// <inheritdoc />
    public void CancelCurrent() => currentTaskCancellation?.Cancel();

    /// <summary>
    /// Any status not listed maps to Failed, and a failed or cancelled record keeps its last
    /// reported percentage, because only success forces it to 100.
    /// </summary>
    private static void ApplyResult(BackgroundTaskRecord record, OperationResult result)
    {
        record.Result = result;
        record.StatusMessage = result.IsSuccess ? result.Summary : result.UserMessage;
        record.State = result.Status switch
        {
            OperationResultStatus.Success => BackgroundTaskState.Completed,
            OperationResultStatus.UserCancelled => BackgroundTaskState.Cancelled,
            OperationResultStatus.ValidationFailure => BackgroundTaskState.Failed,
            OperationResultStatus.UnexpectedError => BackgroundTaskState.Failed,
            _ => BackgroundTaskState.Failed
        };

        if (result.IsSuccess)
        {
            record.PercentComplete = 100;
        }
    }
}
