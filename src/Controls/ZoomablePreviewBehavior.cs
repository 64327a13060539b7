/*
 * Adds drag-to-pan with the left mouse button and pointer-anchored wheel zoom to a WPF
 * ScrollViewer through attached properties. Setting IsEnabled to true hooks the mouse, capture and
 * unload handlers and creates per-viewer state in a weak table; setting it to false unhooks them,
 * ends any drag and drops that state. Wheel zoom enters through TryHandleMouseWheel, which is
 * called from outside this class. It changes ZoomPercent at once, then waits until the dispatcher
 * reaches Loaded priority before it re-scrolls, so the layout already reflects the new zoom. The
 * offset math sits in small static helpers that clamp every result into the scrollable range.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace BraroFen.Controls;

public static class ZoomablePreviewBehavior
{
    internal const double MinimumZoomPercent = 25.0;
    internal const double MaximumZoomPercent = 200.0;
    internal const double StandardMouseWheelDelta = 120.0;
    internal const double StandardWheelZoomStep = 10.0;
    /// <summary>
    /// If ScrollableWidth and ScrollableHeight are both at or below half a pixel, there is nothing
    /// to pan, so a drag never captures the mouse.
    /// </summary>
    private const double ScrollBoundaryTolerance = 0.5;

    /// <summary>
    /// Mutable per-viewer record. A drag is pending after left-button down and becomes dragging
    /// once movement passes the system drag threshold.
    /// </summary>
    private sealed class InteractionState
    {
        public bool IsDragPending { get; set; }
        public bool IsDragging { get; set; }
        public Point DragStart { get; set; }
        public double StartHorizontalOffset { get; set; }
        public double StartVerticalOffset { get; set; }
        public Cursor? PreviousCursor { get; set; }
        /// <summary>
        /// A non-null value means an anchor update is already queued. Later wheel ticks before it
        /// runs keep this first anchor, so the zoom ratio is measured from the zoom level before
        /// the burst of ticks.
        /// </summary>
        public ZoomAnchor? PendingZoomAnchor { get; set; }
    }

    private sealed record ZoomAnchor(
        double OriginalZoomPercent,
        double HorizontalOffset,
        double VerticalOffset,
        Point Pointer);

    /// <summary>
    /// Entries do not keep a viewer alive, and they are removed when the behavior is disabled.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, InteractionState> States = new();

    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(ZoomablePreviewBehavior),
        new FrameworkPropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// The default is 100, and coercion holds the value within 25 to 200. There is no change
    /// callback, so only the wheel path re-anchors the scroll offsets.
    /// </summary>
    public static readonly DependencyProperty ZoomPercentProperty = DependencyProperty.RegisterAttached(
        "ZoomPercent",
        typeof(double),
        typeof(ZoomablePreviewBehavior),
        new FrameworkPropertyMetadata(
            100.0,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            propertyChangedCallback: null,
            coerceValueCallback: CoerceZoomPercent));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    public static double GetZoomPercent(DependencyObject element) => (double)element.GetValue(ZoomPercentProperty);

    public static void SetZoomPercent(DependencyObject element, double value) => element.SetValue(ZoomPercentProperty, value);

    /// <summary>
    /// Returns true only when it consumed the wheel. It returns false for a null source, a zero
    /// delta, no enabled ScrollViewer ancestor, or zoom already at the limit in that direction, so
    /// the caller can let normal scrolling happen.
    /// </summary>
    internal static bool TryHandleMouseWheel(DependencyObject? source, MouseWheelEventArgs e)
    {
        if (source is null || e.Delta == 0 || FindEnabledViewer(source) is not { } viewer)
        {
            return false;
        }

        var originalZoomPercent = GetZoomPercent(viewer);
        var zoomPercent = CalculateWheelZoomPercent(originalZoomPercent, e.Delta);
        if (!CanApplyWheelZoom(originalZoomPercent, e.Delta))
        {
            return false;
        }

        var state = States.GetOrCreateValue(viewer);
        // Only the first tick of a burst records the pre-zoom offsets and pointer and schedules
        // the deferred re-scroll.
        if (state.PendingZoomAnchor is null)
        {
            state.PendingZoomAnchor = new ZoomAnchor(
                originalZoomPercent,
                viewer.HorizontalOffset,
                viewer.VerticalOffset,
                e.GetPosition(viewer));
            ScheduleZoomAnchorUpdate(viewer, state);
        }

        // SetCurrentValue keeps any existing binding in place; the new value is then explicitly
        // pushed to the bound source.
        viewer.SetCurrentValue(ZoomPercentProperty, zoomPercent);
        viewer.GetBindingExpression(ZoomPercentProperty)?.UpdateSource();
        return true;
    }

    /// <summary>
    /// The 0.001 tolerance treats a fully clamped step as no change. For example, at 200 with a
    /// delta of +120 the result stays 200, so this returns false.
    /// </summary>
    internal static bool CanApplyWheelZoom(double currentZoomPercent, int wheelDelta) =>
        Math.Abs(CalculateWheelZoomPercent(currentZoomPercent, wheelDelta) - currentZoomPercent) > 0.001;

    /// <summary>
    /// The step is proportional to the delta, which suits high-resolution wheels. For example, 100
    /// with +120 gives 110, 100 with -240 gives 80, and 100 with +30 gives 102.5. A non-finite
    /// current value counts as 100.
    /// </summary>
    internal static double CalculateWheelZoomPercent(double currentZoomPercent, int wheelDelta)
    {
        var normalizedCurrentZoom = double.IsFinite(currentZoomPercent)
            ? Math.Clamp(currentZoomPercent, MinimumZoomPercent, MaximumZoomPercent)
            : 100.0;
        var zoomDelta = wheelDelta / StandardMouseWheelDelta * StandardWheelZoomStep;
        return Math.Clamp(
            normalizedCurrentZoom + zoomDelta,
            MinimumZoomPercent,
            MaximumZoomPercent);
    }

    /// <summary>
    /// Keeps the content point under the pointer fixed. Its content coordinate (offset + pointer)
    /// scales by the ratio, and subtracting the pointer puts it back under the cursor. For example,
    /// offset 100, pointer 50 and ratio 1.1 give 165 - 50 = 115, then clamp to [0, extent]. With
    /// invalid inputs, the original offset (or 0) is clamped instead.
    /// </summary>
    internal static double CalculateAnchoredOffset(
        double originalOffset,
        double pointerCoordinate,
        double zoomRatio,
        double scrollableExtent)
    {
        if (!double.IsFinite(originalOffset)
            || !double.IsFinite(pointerCoordinate)
            || !double.IsFinite(zoomRatio)
            || zoomRatio <= 0)
        {
            return Math.Clamp(double.IsFinite(originalOffset) ? originalOffset : 0.0, 0.0, Math.Max(0.0, scrollableExtent));
        }

        return Math.Clamp(
            (originalOffset + pointerCoordinate) * zoomRatio - pointerCoordinate,
            0.0,
            Math.Max(0.0, scrollableExtent));
    }

    /// <summary>
    /// Content follows the pointer. For example, starting at offset 200 and dragging 30 px right
    /// gives 170. A negative extent is treated as 0.
    /// </summary>
    internal static double CalculatePanOffset(
        double startingOffset,
        double startingPointerCoordinate,
        double currentPointerCoordinate,
        double scrollableExtent) =>
        Math.Clamp(
            startingOffset - (currentPointerCoordinate - startingPointerCoordinate),
            0.0,
            Math.Max(0.0, scrollableExtent));

    private static object CoerceZoomPercent(DependencyObject dependencyObject, object baseValue)
    {
        var percent = baseValue is double value && double.IsFinite(value) ? value : 100.0;
        return Math.Clamp(percent, MinimumZoomPercent, MaximumZoomPercent);
    }

    /// <summary>
    /// Throws for anything but a ScrollViewer. Unsubscribing first means each handler is attached
    /// at most once per viewer.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not ScrollViewer viewer)
        {
            throw new InvalidOperationException(nameof(ZoomablePreviewBehavior) + " can only be attached to a ScrollViewer.");
        }

        var isEnabled = e.NewValue is true;
        viewer.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
        viewer.PreviewMouseMove -= OnPreviewMouseMove;
        viewer.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
        viewer.LostMouseCapture -= OnLostMouseCapture;
        viewer.Unloaded -= OnUnloaded;

        if (isEnabled)
        {
            viewer.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            viewer.PreviewMouseMove += OnPreviewMouseMove;
            viewer.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
            viewer.LostMouseCapture += OnLostMouseCapture;
            viewer.Unloaded += OnUnloaded;
            _ = States.GetOrCreateValue(viewer);
        }
        else
        {
            // EndDrag must run before the state is removed, because it needs that state to restore
            // the cursor.
            EndDrag(viewer, releaseCapture: true);
            States.Remove(viewer);
        }
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ignores non-left buttons and mouse events promoted from a stylus. The event is not
        // marked handled, so plain clicks still reach the content.
        if (sender is not ScrollViewer viewer || e.ChangedButton != MouseButton.Left || e.StylusDevice is not null)
        {
            return;
        }

        // Presses on scrollbars, thumbs or buttons keep their own behavior and never start a pan.
        if (e.OriginalSource is DependencyObject source && IsInteractiveChrome(source))
        {
            return;
        }

        var state = States.GetOrCreateValue(viewer);
        state.IsDragPending = true;
        state.IsDragging = false;
        state.DragStart = e.GetPosition(viewer);
        state.StartHorizontalOffset = viewer.HorizontalOffset;
        state.StartVerticalOffset = viewer.VerticalOffset;
        viewer.Focus();
    }

    private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not ScrollViewer viewer || !States.TryGetValue(viewer, out var state))
        {
            return;
        }

        // If the button was released without this behavior seeing the up event, the drag ends
        // here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag(viewer, releaseCapture: true);
            return;
        }

        if (!state.IsDragPending && !state.IsDragging)
        {
            return;
        }

        var currentPosition = e.GetPosition(viewer);
        if (!state.IsDragging)
        {
            var movedBeyondThreshold =
                Math.Abs(currentPosition.X - state.DragStart.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(currentPosition.Y - state.DragStart.Y) >= SystemParameters.MinimumVerticalDragDistance;
            if (!movedBeyondThreshold)
            {
                return;
            }

            // The content fits, so the pending drag is dropped and later moves are ignored until
            // the next press.
            if (viewer.ScrollableWidth <= ScrollBoundaryTolerance && viewer.ScrollableHeight <= ScrollBoundaryTolerance)
            {
                state.IsDragPending = false;
                return;
            }

            // If capture is refused, the drag is abandoned rather than panning without capture.
            if (!viewer.CaptureMouse())
            {
                state.IsDragPending = false;
                return;
            }

            state.IsDragging = true;
            state.PreviousCursor = viewer.Cursor;
            viewer.SetCurrentValue(FrameworkElement.CursorProperty, Cursors.SizeAll);
        }

        // Offsets are computed from the snapshot taken at press time, not incrementally, so
        // repeated moves do not accumulate drift.
        viewer.ScrollToHorizontalOffset(CalculatePanOffset(
            state.StartHorizontalOffset,
            state.DragStart.X,
            currentPosition.X,
            viewer.ScrollableWidth));
        viewer.ScrollToVerticalOffset(CalculatePanOffset(
            state.StartVerticalOffset,
            state.DragStart.Y,
            currentPosition.Y,
            viewer.ScrollableHeight));
        e.Handled = true;
    }

    private static void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer viewer || !States.TryGetValue(viewer, out var state))
        {
            return;
        }

        // Marks the event handled only after a real drag, so a simple click still passes through.
        e.Handled = state.IsDragging;
        EndDrag(viewer, releaseCapture: true);
    }

    private static void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (sender is ScrollViewer viewer)
        {
            // Capture is already gone at this point, so it is not released again.
            EndDrag(viewer, releaseCapture: false);
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is ScrollViewer viewer)
        {
            EndDrag(viewer, releaseCapture: true);
        }
    }

    /// <summary>
    /// Does nothing when the viewer has no state. The cursor is restored only if a drag had
    /// replaced it.
    /// </summary>
    private static void EndDrag(ScrollViewer viewer, bool releaseCapture)
    {
        if (!States.TryGetValue(viewer, out var state))
        {
            return;
        }

        if (releaseCapture && viewer.IsMouseCaptured)
        {
            viewer.ReleaseMouseCapture();
        }

        if (state.IsDragging)
        {
            viewer.SetCurrentValue(FrameworkElement.CursorProperty, state.PreviousCursor);
        }

        state.IsDragPending = false;
        state.IsDragging = false;
        state.PreviousCursor = null;
    }

    /// <summary>
    /// Walks up only until the first ScrollViewer, which may be a nested one, so chrome outside
    /// that boundary does not count.
    /// </summary>
    private static bool IsInteractiveChrome(DependencyObject source)
    {
        for (var node = source; node is not null; node = GetVisualOrLogicalParent(node))
        {
            if (node is ScrollBar or Thumb or ButtonBase)
            {
                return true;
            }

            if (node is ScrollViewer)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Disabled ScrollViewers are skipped, so the nearest enabled ancestor handles the wheel.
    /// </summary>
    private static ScrollViewer? FindEnabledViewer(DependencyObject source)
    {
        for (var node = source; node is not null; node = GetVisualOrLogicalParent(node))
        {
            if (node is ScrollViewer viewer && GetIsEnabled(viewer))
            {
                return viewer;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers the visual parent and falls back to the logical parent. If the visual lookup throws
    /// InvalidOperationException, the logical parent is used instead.
    /// </summary>
    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject current)
    {
        try
        {
            if (current is Visual or Visual3D)
            {
                return VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
            }
        }
        catch (InvalidOperationException)
        {
        }

        return LogicalTreeHelper.GetParent(current);
    }

    private static void ScheduleZoomAnchorUpdate(ScrollViewer viewer, InteractionState state)
    {
        // Loaded priority runs after pending layout work. The callback gives up if the state was
        // removed or replaced, which happens when the behavior is disabled, or if the anchor was
        // already consumed.
        viewer.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (!States.TryGetValue(viewer, out var currentState)
                || !ReferenceEquals(state, currentState)
                || state.PendingZoomAnchor is not { } anchor)
            {
                return;
            }

            // The anchor is cleared before the loaded check, so a later wheel tick can always
            // schedule a fresh update.
            state.PendingZoomAnchor = null;
            if (!viewer.IsLoaded)
            {
                return;
            }

            // Forces a measure pass so ScrollableWidth and ScrollableHeight match the new zoom.
            // For example, a zoom of 130 after starting from 100 gives a ratio of 1.3.
            viewer.UpdateLayout();
            var zoomRatio = GetZoomPercent(viewer) / anchor.OriginalZoomPercent;
            viewer.ScrollToHorizontalOffset(CalculateAnchoredOffset(
                anchor.HorizontalOffset,
                anchor.Pointer.X,
                zoomRatio,
                viewer.ScrollableWidth));
            viewer.ScrollToVerticalOffset(CalculateAnchoredOffset(
                anchor.VerticalOffset,
                anchor.Pointer.Y,
                zoomRatio,
                viewer.ScrollableHeight));
        }));
    }
}
