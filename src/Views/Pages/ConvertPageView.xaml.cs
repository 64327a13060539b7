/*
 * Handles the convert page's file drops, image-row reordering and focus restoring for its view
 * model. Files dropped on the page go to a general import, and files dropped on the image list go
 * to an image-specific import. Image rows dragged within the list are moved by index. Drag and
 * drop handling is skipped whenever the view model reports that the workflow is not editable.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class ConvertPageView : UserControl
{
    /// <summary>
    /// Pointer position in window coordinates at the last left press on the image list; the
    /// mouse-move handler compares against it to decide when a row drag begins.
    /// </summary>
    private Point dragStartPoint;

    public ConvertPageView()
    {
        InitializeComponent();
    }

    private void OnClearPdfSourceClick(object sender, RoutedEventArgs e)
    {
        // Deferred to ContextIdle so layout from clearing the PDF source settles before the open
        // button is scrolled into view and focused.
        Dispatcher.BeginInvoke(() =>
        {
            ConvertOpenPdfButton.BringIntoView();
            ConvertOpenPdfButton.Focus();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnClearImagesClick(object sender, RoutedEventArgs e)
    {
        // Uses the same ContextIdle deferral to return focus to the add-images button after the
        // image list is cleared.
        Dispatcher.BeginInvoke(() =>
        {
            ConvertAddImagesButton.BringIntoView();
            ConvertAddImagesButton.Focus();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // Files get the copy effect and an internal image row gets the move effect. When the
        // workflow is locked, or the payload is neither, the cursor shows no drop.
        e.Effects = DataContext is ConvertPageViewModel viewModel
            && viewModel.CanEditWorkflow
            && (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(ConvertImageFileViewModel)))
            ? (e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.Move)
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Dragged image rows are left to the image list's own handlers.
        if (e.Data.GetDataPresent(typeof(ConvertImageFileViewModel)))
        {
            return;
        }

        e.Handled = true;

        // Only file-path arrays are imported here, and they go through the page-level import
        // rather than the image-specific one.
        if (DataContext is not ConvertPageViewModel viewModel
            || !viewModel.CanEditWorkflow
            || !e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        await viewModel.ImportDroppedPathsAsync(paths);
    }

    private void OnImageFilesPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Records where a possible drag started; the drag itself begins later, in the mouse-move
        // handler.
        dragStartPoint = e.GetPosition(null);
    }

    private void OnImageFilesPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (DataContext is not ConvertPageViewModel viewModel || !viewModel.CanEditWorkflow || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point point = e.GetPosition(null);
        // The drag starts only once the pointer has moved at least the system minimum drag
        // distance on either axis, so a plain click on a row does not start a drag.
        if (Math.Abs(point.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(point.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The row is found by walking up from the element actually hit, and that row's view model
        // becomes the drag payload.
        ListBoxItem? item = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
        if (item?.DataContext is ConvertImageFileViewModel source)
        {
            // DoDragDrop runs a modal drag loop and returns only when the drop ends or is
            // cancelled.
            DragDrop.DoDragDrop(item, source, DragDropEffects.Move);
        }
    }

    private async void OnImageFilesDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;

        if (DataContext is not ConvertPageViewModel viewModel)
        {
            return;
        }

        if (!viewModel.CanEditWorkflow)
        {
            return;
        }

        // An internal row drop is a reorder: the source row moves to the index of the row it was
        // dropped on.
        if (e.Data.GetDataPresent(typeof(ConvertImageFileViewModel))
            && e.Data.GetData(typeof(ConvertImageFileViewModel)) is ConvertImageFileViewModel source)
        {
            ListBoxItem? targetItem = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
            // Dropping on empty list space, where no row is found, targets the last index; with
            // five rows that is index 4.
            int targetIndex = targetItem?.DataContext is ConvertImageFileViewModel target
                ? ImageFilesListBox.Items.IndexOf(target)
                : ImageFilesListBox.Items.Count - 1;

            viewModel.MoveImage(source, targetIndex);
            return;
        }

        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // External files dropped directly on the list use the image-specific import.
            await viewModel.ImportDroppedImagePathsAsync(paths);
        }
    }

    /// <summary>
    /// Checks the starting element itself first, then each visual parent in turn, and returns null
    /// once the root is passed without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T typed)
            {
                return typed;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
