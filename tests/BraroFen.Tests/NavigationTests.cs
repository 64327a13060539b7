/*
 * Checks the navigation service. The first registered page becomes current, and NavigateTo matches
 * keys without regard to case. For an unknown key it returns false and leaves the current page
 * unchanged. Registering a key twice, even in a different case, throws.
 */
using BraroFen.ViewModels;

namespace BraroFen.Tests;

public sealed class NavigationTests
{
    /// <summary>
    /// An empty view model, so the tests can compare page instances by reference.
    /// </summary>
    private sealed class StubPage : BaseViewModel;

    [Fact]
    public void FirstRegisteredPageIsCurrentAndNavigateToSwitchesByKey()
    {
        var navigation = new NavigationService();
        var dashboard = new StubPage();
        var merge = new StubPage();
        navigation.Register("dashboard", "Navigation.Dashboard", "D", () => dashboard);
        navigation.Register("merge", "Navigation.Merge", "M", () => merge);

        Assert.Same(dashboard, navigation.CurrentPage);
        Assert.True(navigation.NavigateTo("MERGE"));
        Assert.Same(merge, navigation.CurrentPage);
        Assert.False(navigation.NavigateTo("unknown"));
        Assert.Same(merge, navigation.CurrentPage);
    }

    [Fact]
    public void RegisteringAKeyTwiceIsRefused()
    {
        var navigation = new NavigationService();
        navigation.Register("merge", "Navigation.Merge", "M", () => new StubPage());

        Assert.Throws<InvalidOperationException>(() => navigation.Register("Merge", "Navigation.Merge", "M", () => new StubPage()));
    }
}
