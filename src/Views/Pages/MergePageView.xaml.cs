/*
 * Handles the merge page's view-side input. Files dropped from outside are imported through the
 * view model. An item dragged inside the input list is reordered with MoveFile. Mouse-down stores
 * a start point that mouse-move compares against to decide when an item drag begins. Both kinds of
 * drop are accepted only while CanEditWorkflow is true. The page also scrolls its viewer to the
 * top after loading and returns focus to the add button after the list is cleared.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages;

public partial class MergePageView : UserControl
{
    /// <summary>
    /// Position recorded on left mouse-down, measured against the window. Mouse-move compares
    /// against it to detect a drag gesture.
    /// </summary>
    private Point dragStartPoint;

    public MergePageView()
    {
        InitializeComponent();
    }

    private void OnPageScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
        // The scroll is queued twice, at ContextIdle and again at the later ApplicationIdle
        // priority. This resets the position even if layout done between the two moves it.
        Dispatcher.BeginInvoke(new Action(() => PageScrollViewer.ScrollToHome()), System.Windows.Threading.DispatcherPriority.ContextIdle);
        Dispatcher.BeginInvoke(new Action(() => PageScrollViewer.ScrollToHome()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void OnClearListClick(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MergeAddPdfsButton.BringIntoView();
            MergeAddPdfsButton.Focus();
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // External files give Copy and an internal list item gives Move. Either is allowed only
        // while the workflow is editable, and anything else gives None.
        e.Effects = DataContext is MergePageViewModel viewModel &&
                    viewModel.CanEditWorkflow &&
                    (e.Data.GetDataPresent(DataFormats.FileDrop) ||
                     e.Data.GetDataPresent(typeof(ImportedFileViewModel)))
            ? (e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.Move)
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Item drags are left unhandled here, so reordering happens only in OnInputFilesDrop.
        if (e.Data.GetDataPresent(typeof(ImportedFileViewModel)))
        {
            return;
        }

        e.Handled = true;
        if (DataContext is not MergePageViewModel viewModel || !viewModel.CanEditWorkflow ||
            !e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        await viewModel.ImportDroppedPathsAsync(paths);
    }

    private void OnInputFilesPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        dragStartPoint = e.GetPosition(null);
    }

    private void OnInputFilesPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (DataContext is not MergePageViewModel viewModel || !viewModel.CanEditWorkflow ||
            e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(null);
        // No drag starts until the pointer moves at least the system minimum drag distance on one
        // axis. Both offsets must stay below their limits for the early return.
        if (Math.Abs(position.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The original source is the element under the pointer, so the code walks up to find the
        // list item that owns it.
        var listBoxItem = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
        if (listBoxItem?.DataContext is ImportedFileViewModel file)
        {
            // The data object carries the item's view model, which is the type that the drop
            // handlers test with GetDataPresent.
            DragDrop.DoDragDrop(listBoxItem, file, DragDropEffects.Move);
        }
    }

    private async void OnInputFilesDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not MergePageViewModel viewModel)
        {
            return;
        }

        if (!viewModel.CanEditWorkflow)
        {
            return;
        }

        if (e.Data.GetDataPresent(typeof(ImportedFileViewModel)) &&
            e.Data.GetData(typeof(ImportedFileViewModel)) is ImportedFileViewModel draggedFile)
        {
            // Dropping on a row inserts at that row's index. Dropping on empty list space targets
            // the last index: with 3 items that is 2, and an empty list gives -1.
            var targetFile = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource)
                ?.DataContext as ImportedFileViewModel;
            var targetIndex = targetFile is not null
                ? InputFilesListBox.Items.IndexOf(targetFile)
                : InputFilesListBox.Items.Count - 1;
            viewModel.MoveFile(draggedFile, targetIndex);
        }
        else if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
                 e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            await viewModel.ImportDroppedPathsAsync(paths);
        }
    }

    /// <summary>
    /// Returns the nearest match, including the starting element itself, by following
    /// VisualTreeHelper.GetParent. It returns null once the root is passed without a match or when
    /// the start is null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T matched)
            {
                return matched;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
