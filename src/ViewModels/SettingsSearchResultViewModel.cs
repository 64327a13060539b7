/*
 * Holds one settings search hit with its category and target keys. It tests a query against the
 * title, description and keywords using culture-aware substring search that ignores case and
 * accents.
 */
using System.Globalization;

namespace BraroFen.ViewModels;

public sealed class SettingsSearchResultViewModel
{
    public SettingsSearchResultViewModel(
        string categoryKey,
        string targetKey,
        string title,
        string description,
        IEnumerable<string> keywords)
    {
        CategoryKey = categoryKey;
        TargetKey = targetKey;
        Title = title;
        Description = description;
        // Blank keywords are dropped and the rest are copied into an array, so later changes to
        // the source sequence don't affect matching.
        Keywords = keywords.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
    }

    public string CategoryKey { get; }
    public string TargetKey { get; }
    public string Title { get; }
    public string Description { get; }
    public IReadOnlyList<string> Keywords { get; }

    public bool Matches(string query, CompareInfo? compareInfo = null)
    {
        // Unlike SettingsSectionViewModel.Matches, a blank query returns false here, so an empty
        // search yields no results.
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        var normalized = query.Trim();
        compareInfo ??= CultureInfo.CurrentCulture.CompareInfo;
        // IgnoreNonSpace ignores accents, so "cafe" matches "Café"; the query has already been
        // trimmed, but the fields are searched as they are.
        return compareInfo.IndexOf(Title, normalized, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
            || compareInfo.IndexOf(Description, normalized, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
            || Keywords.Any(keyword => compareInfo.IndexOf(keyword, normalized, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }
}
