namespace BraroFen.Services;

/// <summary>Shares an output file through the system share UI.</summary>
public interface IFileShareService
{
    bool CanShare(string? filePath);

    Task<bool> ShareFileAsync(string filePath, CancellationToken cancellationToken = default);
}
