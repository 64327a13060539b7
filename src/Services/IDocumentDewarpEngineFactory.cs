namespace BraroFen.Services;

/// <summary>Loads the dewarp model at a path; the caller disposes the engine.</summary>
public interface IDocumentDewarpEngineFactory
{
    IDocumentDewarpEngine Create(string modelPath, string modelVersion);
}
