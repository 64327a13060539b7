namespace BraroFen.Services;

/// <summary>Opens render sessions used by PDF compression.</summary>
public interface ICompressionRenderSessionFactory
{
    Task<ICompressionRenderSession> OpenAsync(string path, CancellationToken cancellationToken = default);
}
