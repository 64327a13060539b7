/*
 * Represents a settings section with a fixed key, keywords, description and advanced flag, and an
 * observable title. Matches filters sections against a search query, case- and
 * accent-insensitively in the given culture or the current one.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace BraroFen.ViewModels;

public sealed partial class SettingsSectionViewModel : ObservableObject
{
    [ObservableProperty]
    [NotNull]
    private string? title;

    public SettingsSectionViewModel(
        string key,
        string title,
        IEnumerable<string> keywords,
        bool isAdvanced = false,
        string? description = null)
    {
        Key = key;
        Title = title;
        // Blank keywords are removed and the rest are copied, so the keyword list can't change
        // after construction.
        Keywords = keywords.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        IsAdvanced = isAdvanced;
        // A null description becomes empty, so the IndexOf calls in Matches never receive null.
        Description = description ?? string.Empty;
    }

    public string Key { get; }
    public IReadOnlyList<string> Keywords { get; }
    public string Description { get; }
    public bool IsAdvanced { get; }

    public bool Matches(string query, CompareInfo? compareInfo = null)
    {
        // A blank query matches every section, so clearing the search box shows all sections
        // again.
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        var normalized = query.Trim();
        compareInfo ??= CultureInfo.CurrentCulture.CompareInfo;
        // Title is read at call time, so after the title is re-localized, matching uses the new
        // text.
        return compareInfo.IndexOf(Title, normalized, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
            || compareInfo.IndexOf(Description, normalized, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
            || Keywords.Any(keyword => compareInfo.IndexOf(keyword, normalized, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }
}
