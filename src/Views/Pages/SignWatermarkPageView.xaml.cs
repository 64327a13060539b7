/*
 * Forwards files dropped on the sign/watermark page to the view model, and lets the user place the
 * mark by clicking or dragging on the preview surface. A press on the placement surface begins a
 * preview interaction and converts the pointer to percentages of the surface size. If that works,
 * it captures the mouse, so moves keep updating placement until release. The
 * isSettingPreviewPlacement flag ties the press, move, release and lost-capture handlers together,
 * so each begun placement is ended once, or cancelled on unload. Other preview controls begin a
 * non-placement interaction on a left press and end it on release or lost capture.
 */
using BraroFen.ViewModels.Pages;
using System.Windows;
using System.Windows.Input;

namespace BraroFen.Views.Pages;

public partial class SignWatermarkPageView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// True between a successful placement press and its release or capture loss; it gates move
    /// handling.
    /// </summary>
    private bool isSettingPreviewPlacement;

    public SignWatermarkPageView()
    {
        InitializeComponent();
    }

    private void OnClearSourceClick(
        object sender,
        RoutedEventArgs e)
    {
        // ContextIdle runs after pending binding and layout work caused by the click, so the
        // button is scrolled to and focused in its updated state.
        Dispatcher.BeginInvoke(
            new System.Action(() =>
            {
                SignWatermarkOpenPdfButton.BringIntoView();
                SignWatermarkOpenPdfButton.Focus();
            }),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnPreviewDragOver(
        object sender,
        System.Windows.DragEventArgs e)
    {
        // Copy is offered only for file drops.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(
        object sender,
        System.Windows.DragEventArgs e)
    {
        // Marked handled before any early return or await, so even ignored drops stop here.
        e.Handled = true;

        if (DataContext is not SignWatermarkPageViewModel viewModel
            || !e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        // In an async void handler, exceptions from the import go to the dispatcher, not to a
        // caller.
        await viewModel.ImportDroppedPathsAsync(paths);
    }

    private void OnPreviewPlacementMouseLeftButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is SignWatermarkPageViewModel viewModel)
        {
            // The interaction begins before placement is known to work, so the failure branch
            // below must end it again.
            viewModel.BeginPreviewInteraction(true);
        }

        if (!TrySetCustomPreviewPlacement(sender, e))
        {
            if (DataContext is SignWatermarkPageViewModel interactionViewModel)
            {
                interactionViewModel.EndPreviewInteraction();
            }

            return;
        }

        isSettingPreviewPlacement = true;
        // Capture keeps move and up events coming during a drag off the surface; positions outside
        // give percentages below 0 or above 100, which go to the view model as they are.
        Mouse.Capture(sender as System.Windows.IInputElement);
        e.Handled = true;
    }

    private void OnPreviewPlacementMouseMove(
        object sender,
        System.Windows.Input.MouseEventArgs e)
    {
        // Moves count only while a placement drag is active and the left button is still held.
        if (!isSettingPreviewPlacement
            || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }

        if (TrySetCustomPreviewPlacement(sender, e))
        {
            e.Handled = true;
        }
    }

    private void OnPreviewPlacementMouseLeftButtonUp(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!isSettingPreviewPlacement)
        {
            return;
        }

        // The flag is cleared before capture is released: Mouse.Capture(null) raises
        // LostMouseCapture, and the cleared flag makes that handler return without ending the
        // interaction again.
        isSettingPreviewPlacement = false;
        Mouse.Capture(null);
        // Applies the release point, so placement matches where the button came up.
        TrySetCustomPreviewPlacement(sender, e);
        if (DataContext is SignWatermarkPageViewModel viewModel)
        {
            viewModel.EndPreviewInteraction();
        }

        e.Handled = true;
    }

    private void OnPreviewPlacementLostMouseCapture(
        object sender,
        System.Windows.Input.MouseEventArgs e)
    {
        if (!isSettingPreviewPlacement)
        {
            return;
        }

        // Capture lost with no release: end the interaction and keep the last placement.
        isSettingPreviewPlacement = false;
        if (DataContext is SignWatermarkPageViewModel viewModel)
        {
            viewModel.EndPreviewInteraction();
        }
    }

    private void OnPreviewSettingInteractionStarted(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only left presses begin this interaction, while the end handlers below run for any
        // release or capture loss.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed
            && DataContext is SignWatermarkPageViewModel viewModel)
        {
            viewModel.BeginPreviewInteraction(false);
        }
    }

    private void OnPreviewSettingInteractionEnded(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is SignWatermarkPageViewModel viewModel)
        {
            viewModel.EndPreviewInteraction();
        }
    }

    private void OnPreviewSettingInteractionLostMouseCapture(
        object sender,
        System.Windows.Input.MouseEventArgs e)
    {
        if (DataContext is SignWatermarkPageViewModel viewModel)
        {
            viewModel.EndPreviewInteraction();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloading mid-drag resets the flag and cancels rather than ends the interaction.
        isSettingPreviewPlacement = false;
        if (DataContext is SignWatermarkPageViewModel viewModel)
        {
            viewModel.CancelPreviewInteraction();
        }
    }

    private bool TrySetCustomPreviewPlacement(
        object sender,
        System.Windows.Input.MouseEventArgs e)
    {
        // Refused with no preview image, in tile placement, or before the surface has a laid-out
        // size; the size check also keeps the divisions below from dividing by zero.
        if (sender is not FrameworkElement previewSurface
            || DataContext is not SignWatermarkPageViewModel viewModel
            || viewModel.PreviewImage is null
            || viewModel.IsTilePlacement
            || previewSurface.ActualWidth <= 0
            || previewSurface.ActualHeight <= 0)
        {
            return false;
        }

        System.Windows.Point position = e.GetPosition(previewSurface);
        // Example: a click at (150, 50) on a 300×200 surface gives horizontal 50 and vertical 25.
        double horizontal = position.X / previewSurface.ActualWidth * 100.0;
        double vertical = position.Y / previewSurface.ActualHeight * 100.0;
        viewModel.SetCustomPlacementFromPreview(horizontal, vertical);
        return true;
    }
}
