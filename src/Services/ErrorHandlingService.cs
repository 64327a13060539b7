/*
 * Turns operation results and unhandled exceptions into localized error dialogs. A result's status
 * picks the dialog title and which details appear, and successful results are never shown. An
 * unhandled exception is logged first, so that the log entry id and the logs folder can appear in
 * the dialog. Every dialog passes through a helper that moves it onto the WPF dispatcher thread
 * when the caller is on another thread, and skips it once the dispatcher is shutting down.
 */
using BraroFen.Models;
using System.Windows.Threading;

namespace BraroFen.Services;

public sealed class ErrorHandlingService : IErrorHandlingService
{
    private readonly ILocalizationService localizationService;
    private readonly IAppLogger logger;
    private readonly IDialogService dialogService;

    public ErrorHandlingService(
        ILocalizationService localizationService,
        IAppLogger? logger = null,
        IDialogService? dialogService = null)
    {
        this.localizationService = localizationService;
        // Missing collaborators fall back to a no-op logger and a WPF dialog service, so the
        // service works without a full container.
        this.logger = logger ?? NullAppLogger.Instance;
        this.dialogService = dialogService ?? new WpfDialogService(null);
    }

    /// <summary>
    /// Only unexpected errors carry technical details, a log id and the logs folder; when the id is
    /// null the details text shows the localized "none" string. Any other status gets the success
    /// title, with Summary preferred over UserMessage unless it is blank.
    /// </summary>
    public UserFacingError MapResult(OperationResult result, string featureArea)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.Status switch
        {
            OperationResultStatus.ValidationFailure => new UserFacingError(
                localizationService.GetString("Error.Validation.Title"),
                result.UserMessage),
            OperationResultStatus.UserCancelled => new UserFacingError(
                localizationService.GetString("Error.Cancelled.Title"),
                result.UserMessage),
            OperationResultStatus.UnexpectedError => new UserFacingError(
                localizationService.GetString("Error.Unexpected.Title"),
                result.UserMessage,
                localizationService.Format("Error.Details.LogEntry", result.DiagnosticLogEntryId ?? localizationService.GetString("Common.None")),
                result.DiagnosticLogEntryId,
                logger.LogsDirectory),
            _ => new UserFacingError(
                localizationService.GetString("Error.Success.Title"),
                string.IsNullOrWhiteSpace(result.Summary) ? result.UserMessage : result.Summary)
        };
    }

    public async Task ShowResultAsync(
        OperationResult result,
        string featureArea,
        CancellationToken cancellationToken = default)
    {
        if (result.IsSuccess)
        {
            return;
        }

        var mapped = MapResult(result, featureArea);
        await ShowErrorOnUiThreadAsync(ToDialogRequest(mapped), cancellationToken).ConfigureAwait(false);
    }

    public async Task ShowUnhandledExceptionAsync(
        Exception exception,
        string featureArea,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The returned id links the dialog to this log entry.
        var logEntryId = await logger.WriteAsync(
            AppLogLevel.Error,
            "Unhandled exception caught by the central error handler.",
            exception,
            new Dictionary<string, string?>
            {
                ["FeatureArea"] = featureArea,
                ["ExceptionType"] = exception.GetType().FullName ?? exception.GetType().Name
            },
            cancellationToken).ConfigureAwait(false);
        var error = new UserFacingError(
            localizationService.GetString("Error.Unhandled.Title"),
            localizationService.GetString("Error.Unhandled.Message"),
            localizationService.Format("Error.Details.LogEntry", logEntryId),
            logEntryId,
            logger.LogsDirectory);
        await ShowErrorOnUiThreadAsync(ToDialogRequest(error), cancellationToken).ConfigureAwait(false);
    }

    private Task ShowErrorOnUiThreadAsync(
        ErrorDialogRequest request,
        CancellationToken cancellationToken)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Calls go straight through when the dialog service is not the WPF one, there is no
        // application dispatcher, or the caller is already on the UI thread.
        if (dialogService is not WpfDialogService
            || dispatcher is null
            || dispatcher.CheckAccess())
        {
            return dialogService.ShowErrorAsync(request, cancellationToken);
        }

        // Once shutdown has begun, the dialog is dropped and the caller gets a completed task.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return Task.CompletedTask;
        }

        // InvokeAsync yields a task of a task; Unwrap makes awaiting wait for the dialog's own
        // task, not just the dispatch.
        return dispatcher
            .InvokeAsync(() => dialogService.ShowErrorAsync(request, cancellationToken))
            .Task
            .Unwrap();
    }

    /// <summary>
    /// Adds the localized labels for the details toggle, the open-logs action and the OK button.
    /// </summary>
    private ErrorDialogRequest ToDialogRequest(UserFacingError error)
    {
        return new ErrorDialogRequest(
            error.Title,
            error.Message,
            error.TechnicalDetails,
            error.DiagnosticLogEntryId,
            error.LogsFolder,
            localizationService.GetString("Error.Details.Toggle"),
            localizationService.GetString("Diagnostics.OpenLogs"),
            localizationService.GetString("Common.OK"));
    }
}
