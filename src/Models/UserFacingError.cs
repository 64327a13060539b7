namespace BraroFen.Models;

public enum OperationResultStatus
{
    Success,
    ValidationFailure,
    UserCancelled,
    RecoverableOperationFailure,
    UnexpectedError
}

/// <summary>What to do when an output file already exists: pick a free name, or replace it after the user confirmed.</summary>
public enum OutputCollisionBehavior
{
    AutoRename,
    ReplaceExistingConfirmed
}

/// <summary>An error as the user sees it: title, message and, for unexpected errors, where the log entry is.</summary>
public sealed record UserFacingError(
    string Title,
    string Message,
    string? TechnicalDetails = null,
    string? DiagnosticLogEntryId = null,
    string? LogsFolder = null);
