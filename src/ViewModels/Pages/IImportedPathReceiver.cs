namespace BraroFen.ViewModels.Pages;

/// <summary>A page that accepts file paths handed over from another page.</summary>
public interface IImportedPathReceiver
{
    Task ImportSharedPathsAsync(IEnumerable<string> paths);
}
