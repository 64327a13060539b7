/*
 * A WPF control that draws a page preview with four corner handles and lets the user move the
 * corners by mouse drag or arrow keys. Corners are stored in the page view model as normalized
 * 0..1 coordinates of the unrotated source image. Every redraw maps them through the page's
 * quarter-turn rotation into the fitted image rectangle on the canvas. Each drag records a
 * snapshot when the button goes down, and every pointer position is measured against that
 * snapshot. When the drag ends on mouse-up or on lost capture, the page is committed once, and
 * only if something moved; each arrow-key nudge commits right away.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraroFen.Models;
using BraroFen.ViewModels.Pages;

namespace BraroFen.Views.Pages
{
    public partial class DocumentCornerEditor : UserControl
    {
        /// <summary>
        /// The canvas keeps a margin of one handle size, half on each side, so a handle centred on
        /// an image edge stays inside the canvas.
        /// </summary>
        private const double HandleSize = 28;
        private const double HandleRadius = HandleSize / 2;
        /// <summary>
        /// Moves smaller than this, after clamping, count as no change, so they skip SetCorner, the
        /// redraw and the commit.
        /// </summary>
        private const double CoordinateTolerance = 0.0000001;

        /// <summary>
        /// Drag snapshot: the handle, pointer, corner, image rectangle and rotation are frozen at
        /// mouse-down. Each move is computed from the start values, so clamping at an edge does not
        /// build up drift, and a mid-drag resize or rotation does not change the mapping.
        /// </summary>
        private Button? activeHandle;
        private DocumentCorrectionPageItemViewModel? subscribedPage;
        private Point dragStartPointer;
        private DocumentCorrectionPoint? dragStartCorner;
        private Rect dragImageRectangle;
        private int dragRotationQuarterTurns;
        private bool dragChanged;

        public DocumentCornerEditor()
        {
            InitializeComponent();

            // Loaded subscribes again because Unloaded drops the subscription, for example when
            // the control is reattached to the tree.
            Loaded += (_, _) =>
            {
                SubscribeToPage(DataContext as DocumentCorrectionPageItemViewModel);
                UpdateVisuals();
            };
            // Unsubscribing means the page's PropertyChanged event no longer holds a reference to
            // this control after it leaves the tree.
            Unloaded += (_, _) => SubscribeToPage(null);
        }

        private void OnEditorDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SubscribeToPage(e.NewValue as DocumentCorrectionPageItemViewModel);
            UpdateVisuals();
        }

        private void OnEditorSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateVisuals();
        }

        private void OnPagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(DocumentCorrectionPageItemViewModel.Corners)
                or nameof(DocumentCorrectionPageItemViewModel.OriginalPreview)
                or nameof(DocumentCorrectionPageItemViewModel.RotationQuarterTurns))
            {
                UpdateVisuals();
            }
        }

        private void SubscribeToPage(DocumentCorrectionPageItemViewModel? page)
        {
            // Loaded and DataContextChanged can both pass the same page; the early return stops
            // the handler from being attached twice.
            if (ReferenceEquals(subscribedPage, page))
                return;

            if (subscribedPage is not null)
                subscribedPage.PropertyChanged -= OnPagePropertyChanged;

            subscribedPage = page;

            if (subscribedPage is not null)
                subscribedPage.PropertyChanged += OnPagePropertyChanged;
        }

        private void OnHandleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Button button
                || subscribedPage is null
                || !TryGetHandleIndex(button, out var index)
                || !TryGetImageRectangle(out var imageRectangle))
            {
                return;
            }

            activeHandle = button;
            dragStartPointer = e.GetPosition(EditorCanvas);
            dragStartCorner = subscribedPage.GetCorner(index);
            dragImageRectangle = imageRectangle;
            // The rotation is normalized once here, and MoveHandleByPointerDelta uses this frozen
            // value for the whole drag.
            dragRotationQuarterTurns = DocumentCornerCoordinateTransform.NormalizeQuarterTurns(subscribedPage.RotationQuarterTurns);
            dragChanged = false;
            // Focus makes arrow-key nudging work on this handle after the drag. Capture keeps move
            // and up events arriving when the pointer leaves the small button.
            button.Focus();
            button.CaptureMouse();
            e.Handled = true;
        }

        private void OnHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is Button button
                && ReferenceEquals(activeHandle, button)
                && button.IsMouseCaptured
                && e.LeftButton == MouseButtonState.Pressed)
            {
                // The OR keeps the flag true once any move has changed a corner, even if later
                // moves change nothing.
                dragChanged |= MoveHandleByPointerDelta(button, e.GetPosition(EditorCanvas));
                e.Handled = true;
            }
        }

        private async void OnHandleMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Button button || !ReferenceEquals(activeHandle, button))
                return;

            // The release position is applied before finishing, so the last pointer movement is
            // not lost.
            dragChanged |= MoveHandleByPointerDelta(button, e.GetPosition(EditorCanvas));
            e.Handled = true;
            await CompleteHandleDragAsync(button, releaseCapture: true);
        }

        private async void OnHandleLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (sender is Button button && ReferenceEquals(activeHandle, button))
            {
                // Capture is already gone here, for example when another element took it, so
                // nothing is released, but a changed drag is still committed.
                await CompleteHandleDragAsync(button, releaseCapture: false);
            }
        }

        private async void OnHandleKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not Button button
                || subscribedPage is null
                || button.Tag is not string tag
                || !int.TryParse(tag, out var index))
            {
                return;
            }

            // Steps are in normalized image units: 0.005 is half a percent of the image span, and
            // Shift makes it 2 percent. They are given in display directions and mapped to source
            // axes through the rotation.
            var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.02 : 0.005;
            var current = subscribedPage.GetCorner(index);
            var (deltaX, deltaY) = e.Key switch
            {
                Key.Left => (-step, 0d),
                Key.Right => (step, 0d),
                Key.Up => (0d, -step),
                Key.Down => (0d, step),
                _ => (0d, 0d)
            };

            // Non-arrow keys return without setting Handled, so keys such as Tab keep their normal
            // behaviour.
            if (deltaX == 0 && deltaY == 0)
                return;

            var moved = DocumentCornerCoordinateTransform.MoveSourceByDisplayDelta(
                current,
                deltaX,
                deltaY,
                subscribedPage.RotationQuarterTurns);
            moved = ClampNormalized(moved);

            // At an image edge the clamp returns the same point. The key is still marked handled,
            // so the arrow does not move focus, but nothing is committed.
            if (AreSamePoint(current, moved))
            {
                e.Handled = true;
                return;
            }

            subscribedPage.SetCorner(index, moved.X, moved.Y);
            UpdateVisuals();
            e.Handled = true;
            // Unlike a drag, every accepted key press commits on its own.
            await subscribedPage.CommitManualChangeAsync();
        }

        private async Task CompleteHandleDragAsync(Button button, bool releaseCapture)
        {
            if (!ReferenceEquals(activeHandle, button))
                return;

            // The flag is copied first because ResetDragState clears it.
            var changed = dragChanged;
            // State is reset before capture is released, so the LostMouseCapture raised by the
            // release finds no active handle and does not complete or commit the drag a second
            // time.
            ResetDragState();

            if (releaseCapture && button.IsMouseCaptured)
                button.ReleaseMouseCapture();

            if (subscribedPage is not null && changed)
                await subscribedPage.CommitManualChangeAsync();
        }

        private bool MoveHandleByPointerDelta(Button button, Point position)
        {
            if (subscribedPage is null
                || !TryGetHandleIndex(button, out var index)
                || dragStartCorner is null
                || dragImageRectangle.Width <= 0
                || dragImageRectangle.Height <= 0)
            {
                return false;
            }

            // The pixel offset becomes a fraction of the fitted image. For example, 100 px to the
            // right over a 400 px wide rectangle gives deltaX 0.25 in display space.
            var deltaX = (position.X - dragStartPointer.X) / dragImageRectangle.Width;
            var deltaY = (position.Y - dragStartPointer.Y) / dragImageRectangle.Height;
            var moved = DocumentCornerCoordinateTransform.MoveSourceByDisplayDelta(
                dragStartCorner,
                deltaX,
                deltaY,
                dragRotationQuarterTurns);
            moved = ClampNormalized(moved);

            // The comparison is against the current corner, not the start corner, so repeated
            // moves pinned at an edge cause no redundant SetCorner or redraw.
            if (AreSamePoint(subscribedPage.GetCorner(index), moved))
                return false;

            subscribedPage.SetCorner(index, moved.X, moved.Y);
            UpdateVisuals();
            return true;
        }

        private void UpdateVisuals()
        {
            // Without a page, the rotation falls back to 0; the angle is still set before the
            // handles are hidden.
            var rotation = DocumentCornerCoordinateTransform.NormalizeQuarterTurns(subscribedPage?.RotationQuarterTurns ?? 0);
            SourceImageRotation.Angle = rotation * 90;

            // With no page, preview or usable canvas size, the outline is cleared and the handles
            // are hidden instead of being left at stale positions.
            if (subscribedPage is null || !TryGetImageRectangle(out var rectangle))
            {
                CornerPolygon.Points = [];
                SetHandlesVisibility(Visibility.Collapsed);
                return;
            }

            var handles = GetHandles();
            var polygonPoints = new PointCollection(4);

            // Loop index i is the source corner index, and GetHandles returns the handles in that
            // same order. The points are added in perimeter order, so the polygon outlines the
            // quad without crossing.
            for (var index = 0; index < handles.Length; index++)
            {
                var sourcePoint = subscribedPage.GetCorner(index);
                var displayPoint = DocumentCornerCoordinateTransform.SourceToDisplay(sourcePoint, rotation);
                // Example: a rectangle at X 14 with width 400 and a display X of 0.5 gives centre
                // X 214, so the handle's left edge is 214 - 14 = 200.
                var center = new Point(
                    rectangle.X + displayPoint.X * rectangle.Width,
                    rectangle.Y + displayPoint.Y * rectangle.Height);

                polygonPoints.Add(center);
                Canvas.SetLeft(handles[index], center.X - HandleRadius);
                Canvas.SetTop(handles[index], center.Y - HandleRadius);
                // The name uses the corner's on-screen position after rotation, while the value
                // text stays keyed to the source index.
                AutomationProperties.SetName(handles[index], subscribedPage.GetCornerName(
                    DocumentCornerCoordinateTransform.GetVisualCornerIndex(index, rotation)));
                AutomationProperties.SetHelpText(handles[index], subscribedPage.GetCornerValueText(index));
                AutomationProperties.SetItemStatus(handles[index], subscribedPage.GetCornerValueText(index));
            }

            CornerPolygon.Points = polygonPoints;
            SetHandlesVisibility(Visibility.Visible);
        }

        private bool TryGetImageRectangle(out Rect rectangle)
        {
            rectangle = Rect.Empty;

            if (subscribedPage?.OriginalPreview is not BitmapSource preview
                || EditorCanvas.ActualWidth <= 0
                || EditorCanvas.ActualHeight <= 0
                || preview.PixelWidth <= 0
                || preview.PixelHeight <= 0)
            {
                return false;
            }

            // Example: a 428x328 canvas leaves 400x300. An unrotated 2000x1000 preview gives scale
            // min(0.2, 0.3) = 0.2, so 400x200 at (14, 64), centred vertically.
            var availableWidth = EditorCanvas.ActualWidth - HandleSize;
            var availableHeight = EditorCanvas.ActualHeight - HandleSize;

            if (availableWidth <= 0 || availableHeight <= 0)
                return false;

            // A rotation that swaps axes displays the preview on its side, so its pixel width and
            // height trade places for fitting.
            var swaps = DocumentCornerCoordinateTransform.SwapsAxes(subscribedPage.RotationQuarterTurns);
            var displayPixelWidth = swaps ? preview.PixelHeight : preview.PixelWidth;
            var displayPixelHeight = swaps ? preview.PixelWidth : preview.PixelHeight;
            var scale = Math.Min(availableWidth / displayPixelWidth, availableHeight / displayPixelHeight);
            var width = displayPixelWidth * scale;
            var height = displayPixelHeight * scale;
            rectangle = new Rect(
                HandleRadius + (availableWidth - width) / 2,
                HandleRadius + (availableHeight - height) / 2,
                width,
                height);

            return width > 0 && height > 0;
        }

        private static bool TryGetHandleIndex(Button button, out int index)
        {
            index = -1;
            // Handles carry their corner index as a string Tag from "0" to "3"; any other tag
            // makes the event ignored.
            return button.Tag is string tag && int.TryParse(tag, out index) && index is >= 0 and <= 3;
        }

        /// <summary>
        /// Keeps every corner on the image, whatever the pointer or key delta.
        /// </summary>
        private static DocumentCorrectionPoint ClampNormalized(DocumentCorrectionPoint point)
        {
            return new DocumentCorrectionPoint(
                Math.Clamp(point.X, 0, 1),
                Math.Clamp(point.Y, 0, 1));
        }

        private static bool AreSamePoint(DocumentCorrectionPoint first, DocumentCorrectionPoint second)
        {
            return Math.Abs(first.X - second.X) <= CoordinateTolerance
                   && Math.Abs(first.Y - second.Y) <= CoordinateTolerance;
        }

        private void ResetDragState()
        {
            activeHandle = null;
            dragStartCorner = null;
            dragImageRectangle = Rect.Empty;
            dragChanged = false;
        }

        private Button[] GetHandles()
        {
            // This order must match the corner indices 0 to 3 used by the page.
            return [TopLeftHandle, TopRightHandle, BottomRightHandle, BottomLeftHandle];
        }

        private void SetHandlesVisibility(Visibility visibility)
        {
            foreach (var handle in GetHandles())
                handle.Visibility = visibility;
        }
    }
}
