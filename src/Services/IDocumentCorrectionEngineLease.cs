namespace BraroFen.Services;

/// <summary>
/// Keeps the installed model file in place while a run uses it; removing or replacing the engine
/// deletes a leased model only after the last lease on it is disposed.
/// </summary>
public interface IDocumentCorrectionEngineLease : IAsyncDisposable
{
    string ModelPath { get; }

    string Version { get; }
}
