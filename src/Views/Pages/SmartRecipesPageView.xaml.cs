/*
 * Resets scrolling when the page loads, accepts file drops on the selected goal only while the
 * view model reports the workflow as mutable, and turns clicks on the input drop zone into the
 * add-files command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class SmartRecipesPageView : System.Windows.Controls.UserControl
{
    public SmartRecipesPageView()
    {
        InitializeComponent();
    }

    private void OnPageScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
        // ContextIdle puts the scroll to top after pending layout and render work.
        Dispatcher.BeginInvoke(
            new System.Action(() => PageScrollViewer.ScrollToHome()),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnSelectedGoalDragOver(
        object sender,
        System.Windows.DragEventArgs e)
    {
        // The Copy effect appears only under the same conditions OnSelectedGoalDrop checks before
        // importing.
        e.Effects = DataContext is SmartRecipesPageViewModel viewModel
            && viewModel.IsWorkflowMutable
            && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? System.Windows.DragDropEffects.Copy
                : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnSelectedGoalDrop(
        object sender,
        System.Windows.DragEventArgs e)
    {
        e.Handled = true;

        // IsWorkflowMutable is checked again at drop time, because it may have changed since
        // DragOver.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop)
                is not string[] paths
            || DataContext is not SmartRecipesPageViewModel viewModel
            || !viewModel.IsWorkflowMutable)
        {
            return;
        }

        await viewModel.ImportSharedPathsAsync(paths);
    }

    private void OnInputDropZoneClick(
        object sender,
        MouseButtonEventArgs e)
    {
        // Clicks whose original source is a Button are left to that button, so the zone does not
        // also run the command; CanExecute is respected too.
        if (e.OriginalSource is System.Windows.Controls.Button
            || DataContext is not SmartRecipesPageViewModel viewModel
            || !viewModel.AddFilesCommand.CanExecute(null))
        {
            return;
        }

        viewModel.AddFilesCommand.Execute(null);
        e.Handled = true;
    }
}
