namespace BraroFen.Services;

/// <summary>Builds local diagnostic summaries and opens the logs folder.</summary>
public interface IDiagnosticService
{
    string LogsDirectory { get; }

    string BuildSummary(Models.DiagnosticSummaryRequest request);

    bool OpenLogsFolder();
}
