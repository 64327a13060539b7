/*
 * Keeps the ordered list of navigation pages and a case-insensitive key index over the same items,
 * and tracks which item is current. Registration checks its input, rejects duplicate keys and
 * makes the first registered item current. NavigateTo switches the current item by key, and each
 * change also announces CurrentPage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroFen.Services;

public sealed partial class NavigationService : ObservableObject, INavigationService
{
    /// <summary>
    /// items keeps registration order for display and itemsByKey gives lookup by key; each Register
    /// call adds the item to both.
    /// </summary>
    private readonly ObservableCollection<ViewModels.NavigationItemViewModel> items = [];
    private readonly Dictionary<string, ViewModels.NavigationItemViewModel> itemsByKey = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<ViewModels.NavigationItemViewModel> Items => items;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentPage))]
    private ViewModels.NavigationItemViewModel? currentItem;

    /// <summary>
    /// Null only while no item has been registered.
    /// </summary>
    public ViewModels.BaseViewModel? CurrentPage => CurrentItem?.Page;

    /// <summary>
    /// Overloads without a group put the page under "Navigation.Group.Tools".
    /// </summary>
    public void Register(string key, string title, string glyph, Func<ViewModels.BaseViewModel> pageFactory)
        => Register(key, title, glyph, "Navigation.Group.Tools", pageFactory);

    public void Register(
        string key,
        string title,
        string glyph,
        Func<ViewModels.BaseViewModel> pageFactory,
        bool isBeta)
        => Register(key, title, glyph, "Navigation.Group.Tools", pageFactory, isBeta);

    public void Register(
        string key,
        string title,
        string glyph,
        string groupTitleKey,
        Func<ViewModels.BaseViewModel> pageFactory,
        bool isBeta = false)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A navigation key is required.", nameof(key));
        if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("A navigation title is required.", nameof(title));
        if (string.IsNullOrWhiteSpace(groupTitleKey)) throw new ArgumentException("A navigation group title is required.", nameof(groupTitleKey));
        ArgumentNullException.ThrowIfNull(pageFactory);
        // Keys ignore case, so "Merge" and "merge" collide.
        if (itemsByKey.ContainsKey(key)) throw new InvalidOperationException($"Navigation key '{key}' is already registered.");

        var item = new ViewModels.NavigationItemViewModel(key, title, glyph, pageFactory, groupTitleKey, isBeta);
        items.Add(item);
        itemsByKey.Add(key, item);
        // Only the first registration sets the current item; later ones leave the selection alone.
        CurrentItem ??= item;
    }

    public bool NavigateTo(string key)
    {
        // A blank or unknown key returns false and keeps the current page.
        if (string.IsNullOrWhiteSpace(key) || !itemsByKey.TryGetValue(key, out ViewModels.NavigationItemViewModel? item)) return false;
        CurrentItem = item;
        return true;
    }

    public bool NavigateTo(ViewModels.NavigationItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Resolves by key, so the registered item with that key becomes current even if a
        // different instance was passed in.
        return NavigateTo(item.Key);
    }
}
