using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

/// <summary>
/// Exposes localized display data for a persisted recent-file entry.
/// </summary>
public sealed class RecentFileViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;

    /// <summary>
    /// Initializes a view model around a recent-file item.
    /// </summary>
    /// <param name="recentFile">The persisted recent-file item.</param>
    /// <param name="localizationService">The localization service used by the UI.</param>
    public RecentFileViewModel(RecentFile recentFile, ILocalizationService localizationService)
    {
        RecentFile = recentFile;
        this.localizationService = localizationService;
    }

    /// <summary>
    /// Gets the persisted recent-file item.
    /// </summary>
    public RecentFile RecentFile { get; }

    /// <summary>
    /// Gets the absolute PDF path.
    /// </summary>
    public string Path => RecentFile.Path;

    /// <summary>
    /// Gets the display file name.
    /// </summary>
    public string DisplayName => RecentFile.DisplayName;

    /// <summary>
    /// Gets the current local file state.
    /// </summary>
    public RecentFileState State => File.Exists(RecentFile.Path)
        ? RecentFileState.Available
        : RecentFileState.Missing;

    /// <summary>
    /// Gets the localized file-state text.
    /// </summary>
    public string StateText => State == RecentFileState.Available
        ? localizationService.GetString("Recent.File.Available")
        : localizationService.GetString("Recent.File.Missing");

    /// <summary>
    /// Gets the localized last-opened text.
    /// </summary>
    public string LastOpenedText => localizationService.Format(
        "Recent.File.LastOpened",
        RecentFile.LastOpenedUtc.ToLocalTime().ToString("g", localizationService.CurrentCulture));

    /// <summary>
    /// Raises property-changed notifications for localized text.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(LastOpenedText));
    }
}
