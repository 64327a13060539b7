namespace BraroFen.Services;

/// <summary>Switches the shell between registered pages and exposes the current page.</summary>
public interface INavigationService
{
    ViewModels.BaseViewModel? CurrentPage { get; }

    bool NavigateTo(string key);
}
