/*
 * Wires the PDF compression page's drag-and-drop and click events to its view model. File drops go
 * to the view model's import method and clicks on the drop zone run its add command. Clearing the
 * list moves keyboard focus back to the add button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class CompressPageView : UserControl
{
    public CompressPageView()
    {
        InitializeComponent();
    }

    private void OnClearListClick(object sender, RoutedEventArgs e)
    {
        // Queued at ContextIdle priority so that layout and rendering work from the clear is
        // processed before the add button is scrolled into view and focused.
        Dispatcher.BeginInvoke(() =>
        {
            CompressAddPdfsButton.BringIntoView();
            CompressAddPdfsButton.Focus();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are offered, as copies; any other payload shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;

        // A drop is ignored unless the view model is present, the workflow is currently editable
        // and the payload is an array of file paths.
        if (DataContext is not CompressPageViewModel viewModel
            || !viewModel.CanEditWorkflow
            || !e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        await viewModel.ImportDroppedPathsAsync(paths);
    }

    private void OnDropZoneClick(object sender, MouseButtonEventArgs e)
    {
        // Clicking the drop zone acts like the add button, and the click is marked handled only
        // when the command was allowed to run.
        if (DataContext is CompressPageViewModel viewModel && viewModel.AddPdfsCommand.CanExecute(null))
        {
            viewModel.AddPdfsCommand.Execute(null);
            e.Handled = true;
        }
    }
}
