namespace BraroFen.Models;

/// <summary>One progress report of a running operation; PercentComplete runs from 0 to 100.</summary>
public sealed record ProgressInfo(
    Guid OperationId,
    string Title,
    double PercentComplete,
    string Message,
    bool IsIndeterminate = false);
