/*
 * Immutable request records that callers pass to platform pickers and dialogs. Optional members
 * default to null, and button and label texts default to the English strings shown, so callers set
 * only what differs.
 */
namespace BraroFen.Services;

public sealed record FilePickerRequest(
    string Title,
    string Filter,
    bool AllowMultiple = false,
    string? InitialDirectory = null,
    string? DefaultFileName = null);

public sealed record FolderPickerRequest(
    string Title,
    string? InitialDirectory = null);

public sealed record ConfirmationRequest(
    string Title,
    string Message,
    string ConfirmButtonText = "OK",
    string CancelButtonText = "Cancel");

/// <summary>
/// Technical details, the diagnostic entry id and the logs folder all default to null. The three
/// label parameters can be replaced with localized text.
/// </summary>
public sealed record ErrorDialogRequest(
    string Title,
    string Message,
    string? TechnicalDetails = null,
    string? DiagnosticLogEntryId = null,
    string? LogsFolder = null,
    string TechnicalDetailsLabel = "Technical details",
    string OpenLogsLabel = "Open logs",
    string CloseLabel = "OK");

public sealed record DonationPromptRequest(
    string Title,
    string Message,
    string DonateButtonText,
    string LaterButtonText,
    string DonateUrl);
