/*
 * Code-behind for the OCR page that accepts files dragged from outside the app. The drag-over
 * handler shows a copy cursor only when the bound OcrPageViewModel allows editing and the data
 * holds a file list. The drop handler checks the same conditions again before passing the paths to
 * the view model.
 */
using System.Windows;
using System.Windows.Controls;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class OcrPageView : UserControl
{
    public OcrPageView()
    {
        InitializeComponent();
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // The pattern match also fails when DataContext is null or another type, so the drag is
        // refused until the expected view model is bound.
        e.Effects = DataContext is OcrPageViewModel { CanEditWorkflow: true } &&
                    e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Marked handled before any check, so an ignored drop does not reach parent elements
        // either.
        e.Handled = true;

        if (DataContext is not OcrPageViewModel viewModel
            || !viewModel.CanEditWorkflow
            || !e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        await viewModel.ImportDroppedPathsAsync(paths);
    }
}
