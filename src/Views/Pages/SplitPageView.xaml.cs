/*
 * Code-behind for the split page that takes files dragged in from outside. The drag-over handler
 * and the drop handler both require a SplitPageViewModel whose CanEditWorkflow is true and a
 * file-list payload. Matching drops are passed to ImportDroppedPathsAsync.
 */
using System.Windows;
using System.Windows.Controls;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class SplitPageView : UserControl
{
    public SplitPageView()
    {
        InitializeComponent();
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // With no matching view model bound, the cursor shows None, so users see the page refuse
        // the drop before they release it.
        e.Effects = DataContext is SplitPageViewModel { CanEditWorkflow: true } &&
                    e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;

        // Repeats the drag-over checks because the view model's state can change between the last
        // drag-over and the drop.
        if (DataContext is not SplitPageViewModel viewModel
            || !viewModel.CanEditWorkflow
            || !e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        await viewModel.ImportDroppedPathsAsync(paths);
    }
}
