/*
 * Starts loading supporters when the support page's view is loaded, if a SupportPageViewModel is
 * bound.
 */
using System.Windows;
using System.Windows.Controls;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class SupportPageView : UserControl
{
    public SupportPageView()
    {
        InitializeComponent();
        Loaded += OnViewLoaded;
    }

    /// <summary>
    /// WPF raises Loaded again each time the control re-enters the visual tree, so this call can
    /// run more than once per view.
    /// </summary>
    private async void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SupportPageViewModel viewModel)
        {
            await viewModel.EnsureSupportersLoadedAsync();
        }
    }
}
