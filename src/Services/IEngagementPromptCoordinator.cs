namespace BraroFen.Services;

/// <summary>Counts completed operations and decides when to show review or donation prompts.</summary>
public interface IEngagementPromptCoordinator
{
    Task RecordCompletedOperationAsync(Guid operationId, CancellationToken cancellationToken = default);
}
