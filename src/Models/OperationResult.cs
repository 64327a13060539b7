/*
 * Represents the outcome of an operation as an immutable value that can only be built through the
 * static factories. Each factory fixes the status and pairs it with either a fixed summary or a
 * fixed user message. Every caller-supplied message passes through RequireMessage, so null, empty
 * or whitespace text throws ArgumentException instead of producing a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroFen.Models;

public sealed class OperationResult
{
    /// <summary>
    /// Being private, the constructor forces callers through the factories, which keep each status
    /// matched with its summary and diagnostic id.
    /// </summary>
    private OperationResult(
        OperationResultStatus status,
        string summary,
        string userMessage,
        IReadOnlyList<string> outputPaths,
        string? diagnosticLogEntryId)
    {
        Status = status;
        Summary = summary;
        UserMessage = userMessage;
        OutputPaths = outputPaths;
        DiagnosticLogEntryId = diagnosticLogEntryId;
    }

    public OperationResultStatus Status { get; }
    public bool IsSuccess => Status == OperationResultStatus.Success;
    public bool IsCancelled => Status == OperationResultStatus.UserCancelled;
    /// <summary>
    /// ValidationFailure and RecoverableOperationFailure count as recoverable; UnexpectedError,
    /// UserCancelled and Success do not.
    /// </summary>
    public bool IsRecoverable => Status is OperationResultStatus.ValidationFailure
        or OperationResultStatus.RecoverableOperationFailure;
    public string Summary { get; }
    public string UserMessage { get; }
    public IReadOnlyList<string> OutputPaths { get; }
    public string? DiagnosticLogEntryId { get; }

    public static OperationResult Success(string summary, IEnumerable<string>? outputPaths = null)
    {
        return new OperationResult(
            OperationResultStatus.Success,
            RequireMessage(summary),
            "Operation completed successfully.",
            outputPaths is null ? Array.Empty<string>() : outputPaths.ToArray(),
            null);
    }

    public static OperationResult UserCancelled(string userMessage = "The operation was cancelled.")
    {
        return new OperationResult(
            OperationResultStatus.UserCancelled,
            "Cancelled by user.",
            RequireMessage(userMessage),
            Array.Empty<string>(),
            null);
    }

    public static OperationResult ValidationFailure(string userMessage)
    {
        return new OperationResult(
            OperationResultStatus.ValidationFailure,
            "Validation failed.",
            RequireMessage(userMessage),
            Array.Empty<string>(),
            null);
    }

    /// <summary>
    /// Only this factory sets DiagnosticLogEntryId, and it must be non-blank; every other factory
    /// leaves it null.
    /// </summary>
    public static OperationResult UnexpectedError(string safeUserMessage, string diagnosticLogEntryId)
    {
        return new OperationResult(
            OperationResultStatus.UnexpectedError,
            "Unexpected error.",
            RequireMessage(safeUserMessage),
            Array.Empty<string>(),
            RequireMessage(diagnosticLogEntryId));
    }

    /// <summary>
    /// Returns the value unchanged, without trimming; for example, "  " throws while " ok " is kept
    /// as given.
    /// </summary>
    private static string RequireMessage(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A non-empty message is required.", nameof(value));
        }

        return value;
    }
}
