/*
 * Turns an attached flag on a WPF Grid into a two-way reflow between its authored multi-column
 * layout and a compact single-column layout. Once enabled, Loaded, SizeChanged and setting changes
 * all funnel into Apply, which compares the rendered width with the breakpoint and either reflows
 * or restores. The first Apply snapshots the column and row definitions and each child's placement
 * into a per-Grid state object. Later reflows and restores work from that snapshot rather than
 * from the live values. Disabling restores the snapshot and then discards it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BraroFen.Controls;

/// <summary>
/// Reflows a multi-column Grid into a single column when the rendered width is below the
/// breakpoint. Children of the first column go to the top row, children of later columns go to
/// the bottom row, separated by a gap row. The original layout is restored when the Grid widens.
/// </summary>
public static class ResponsiveGrid
{
    /// <summary>
    /// Defaults to false; only a Grid reacts to it, and any other element is ignored by the change
    /// handler.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ResponsiveGrid),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Width comparison is strict. With the default 760, a width of 600 reflows, while 760 or more
    /// keeps or restores the wide layout.
    /// </summary>
    public static readonly DependencyProperty BreakpointProperty =
        DependencyProperty.RegisterAttached(
            "Breakpoint",
            typeof(double),
            typeof(ResponsiveGrid),
            new PropertyMetadata(760.0, OnLayoutPropertyChanged));

    /// <summary>
    /// Becomes the fixed height of the middle compact row. Negative values are clamped to 0 when
    /// applied.
    /// </summary>
    public static readonly DependencyProperty RowGapProperty =
        DependencyProperty.RegisterAttached(
            "RowGap",
            typeof(double),
            typeof(ResponsiveGrid),
            new PropertyMetadata(16.0, OnLayoutPropertyChanged));

    /// <summary>
    /// Used for the bottom compact row only; the top row is always Auto.
    /// </summary>
    public static readonly DependencyProperty CompactSecondaryRowHeightProperty =
        DependencyProperty.RegisterAttached(
            "CompactSecondaryRowHeight",
            typeof(GridLength),
            typeof(ResponsiveGrid),
            new PropertyMetadata(GridLength.Auto, OnLayoutPropertyChanged));

    /// <summary>
    /// Holds the snapshot taken on the first Apply. Null means nothing has been captured yet, or
    /// the state was dropped on disable.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(ResponsiveGridState),
            typeof(ResponsiveGrid));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    public static double GetBreakpoint(DependencyObject element) =>
        (double)element.GetValue(BreakpointProperty);

    public static void SetBreakpoint(DependencyObject element, double value) =>
        element.SetValue(BreakpointProperty, value);

    public static double GetRowGap(DependencyObject element) =>
        (double)element.GetValue(RowGapProperty);

    public static void SetRowGap(DependencyObject element, double value) =>
        element.SetValue(RowGapProperty, value);

    public static GridLength GetCompactSecondaryRowHeight(DependencyObject element) =>
        (GridLength)element.GetValue(CompactSecondaryRowHeightProperty);

    public static void SetCompactSecondaryRowHeight(DependencyObject element, GridLength value) =>
        element.SetValue(CompactSecondaryRowHeightProperty, value);

    private static ResponsiveGridState? GetState(DependencyObject element) =>
        (ResponsiveGridState?)element.GetValue(StateProperty);

    private static void SetState(DependencyObject element, ResponsiveGridState? value) =>
        element.SetValue(StateProperty, value);

    private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not Grid grid)
        {
            return;
        }

        // Subscribing again after a false-to-true change is balanced by the unsubscribes in the
        // else branch.
        if ((bool)e.NewValue)
        {
            grid.Loaded += OnGridLoaded;
            grid.SizeChanged += OnGridSizeChanged;
            // Loaded has already fired for a Grid enabled after loading, so the layout is applied
            // right away instead of waiting for an event.
            if (grid.IsLoaded)
            {
                Apply(grid);
            }
        }
        else
        {
            grid.Loaded -= OnGridLoaded;
            grid.SizeChanged -= OnGridSizeChanged;
            // Restore runs before the state is cleared because it needs the snapshot; clearing it
            // afterwards makes a later re-enable capture the layout as it is then.
            RestoreWideLayout(grid);
            SetState(grid, null);
        }
    }

    private static void OnLayoutPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs _)
    {
        // Before loading, nothing is applied; the Loaded handler will pick up the new value.
        if (dependencyObject is Grid grid && GetIsEnabled(grid) && grid.IsLoaded)
        {
            Apply(grid);
        }
    }

    private static void OnGridLoaded(object sender, RoutedEventArgs _)
    {
        if (sender is Grid grid)
        {
            Apply(grid);
        }
    }

    private static void OnGridSizeChanged(object sender, SizeChangedEventArgs _)
    {
        if (sender is Grid grid)
        {
            Apply(grid);
        }
    }

    private static void Apply(Grid grid)
    {
        if (!GetIsEnabled(grid))
        {
            return;
        }

        // Capture happens lazily, so the snapshot records whatever the Grid holds on the first
        // Apply, before any reflow has changed it.
        var state = GetState(grid);
        if (state is null)
        {
            state = ResponsiveGridState.Capture(grid);
            SetState(grid, state);
        }

        // Before the first layout pass ActualWidth can be 0, so RenderSize is tried. If both are
        // 0, the width > 0 test fails and the wide branch runs.
        var width = grid.ActualWidth;
        if (double.IsNaN(width) || width <= 0)
        {
            width = grid.RenderSize.Width;
        }

        if (width > 0 && width < GetBreakpoint(grid))
        {
            ApplyCompactLayout(grid, state, GetRowGap(grid), GetCompactSecondaryRowHeight(grid));
        }
        else
        {
            RestoreWideLayout(grid);
        }
    }

    private static void ApplyCompactLayout(
        Grid grid,
        ResponsiveGridState state,
        double rowGap,
        GridLength secondaryRowHeight)
    {
        // Once reflowed, the children and columns are left alone. Only the gap and bottom row
        // heights are refreshed, so setting changes while compact still take effect.
        if (state.IsCompact)
        {
            // The Grid is already reflowed. Only update the gap and the secondary row height.
            if (grid.RowDefinitions.Count >= 3)
            {
                grid.RowDefinitions[1].Height = new GridLength(Math.Max(0, rowGap));
                grid.RowDefinitions[2].Height = secondaryRowHeight;
            }

            return;
        }

        // The authored columns are discarded here. Only the snapshot can rebuild them later.
        grid.ColumnDefinitions.Clear();
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 0
        });

        // Row 0 takes first-column content, row 1 is the gap, and row 2 takes the rest.
        grid.RowDefinitions.Clear();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Math.Max(0, rowGap)) });
        grid.RowDefinitions.Add(new RowDefinition { Height = secondaryRowHeight });

        // Original column 0 stays in the first row; children from later columns move to the last row.
        var secondaryColumn = state.ChildPlacements.Values
            .Where(placement => placement.Column > 0)
            .Select(placement => placement.Column)
            .DefaultIfEmpty(1)
            .Min();

        foreach (UIElement child in grid.Children)
        {
            // Placement comes from the snapshot, not from the child's current attached values.
            var placement = state.ChildPlacements[child];
            Grid.SetColumn(child, 0);
            Grid.SetColumnSpan(child, 1);
            // Example: captured columns 0, 2 and 3 give a secondary column of 2, so children in
            // columns 2 and 3 go to row 2 and column 0 stays in row 0. If every child is in column
            // 0, DefaultIfEmpty yields 1 and nothing moves.
            Grid.SetRow(child, placement.Column >= secondaryColumn ? 2 : 0);
            Grid.SetRowSpan(child, 1);
        }

        // This flag makes later calls take the fast path above and lets RestoreWideLayout act.
        state.IsCompact = true;
    }

    private static void RestoreWideLayout(Grid grid)
    {
        var state = GetState(grid);
        // Nothing to undo unless the Grid is currently reflowed.
        if (state is null || !state.IsCompact)
        {
            return;
        }

        // New definition objects are built from the snapshot values, because the originals were
        // cleared during reflow.
        grid.ColumnDefinitions.Clear();
        foreach (var snapshot in state.ColumnDefinitions)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = snapshot.Width,
                MinWidth = snapshot.MinWidth,
                MaxWidth = snapshot.MaxWidth,
                SharedSizeGroup = snapshot.SharedSizeGroup
            });
        }

        grid.RowDefinitions.Clear();
        foreach (var snapshot in state.RowDefinitions)
        {
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = snapshot.Height,
                MinHeight = snapshot.MinHeight,
                MaxHeight = snapshot.MaxHeight
            });
        }

        foreach (UIElement child in grid.Children)
        {
            // All four placement values are restored for each child, including spans that the
            // reflow forced to 1.
            var placement = state.ChildPlacements[child];
            RestorePlacementValue(
                child,
                Grid.ColumnProperty,
                placement.Column,
                placement.HasLocalColumn);
            RestorePlacementValue(
                child,
                Grid.ColumnSpanProperty,
                placement.ColumnSpan,
                placement.HasLocalColumnSpan);
            RestorePlacementValue(
                child,
                Grid.RowProperty,
                placement.Row,
                placement.HasLocalRow);
            RestorePlacementValue(
                child,
                Grid.RowSpanProperty,
                placement.RowSpan,
                placement.HasLocalRowSpan);
        }

        state.IsCompact = false;
    }

    private static void RestorePlacementValue(
        UIElement child,
        DependencyProperty property,
        int capturedValue,
        bool hadLocalValue)
    {
        // A captured local value is written back. Otherwise the local value is cleared, so a style
        // or default supplies the value again instead of a pinned copy.
        if (hadLocalValue)
        {
            child.SetValue(property, capturedValue);
        }
        else
        {
            child.ClearValue(property);
        }
    }

    /// <summary>
    /// Only Capture can create one, so each instance starts from a real Grid snapshot.
    /// </summary>
    private sealed class ResponsiveGridState
    {
        public List<ColumnSnapshot> ColumnDefinitions { get; } = new();
        public List<RowSnapshot> RowDefinitions { get; } = new();
        public Dictionary<UIElement, ChildPlacement> ChildPlacements { get; } = new();

        private ResponsiveGridState()
        {
        }

        /// <summary>
        /// True between a reflow and the next restore.
        /// </summary>
        public bool IsCompact { get; set; }

        public static ResponsiveGridState Capture(Grid grid)
        {
            var state = new ResponsiveGridState();
            foreach (ColumnDefinition column in grid.ColumnDefinitions)
            {
                state.ColumnDefinitions.Add(new ColumnSnapshot(
                    column.Width,
                    column.MinWidth,
                    column.MaxWidth,
                    column.SharedSizeGroup));
            }

            foreach (RowDefinition row in grid.RowDefinitions)
            {
                state.RowDefinitions.Add(new RowSnapshot(
                    row.Height,
                    row.MinHeight,
                    row.MaxHeight));
            }

            foreach (UIElement child in grid.Children)
            {
                // Each flag records whether the property was set locally, so a restore can tell an
                // explicit 0 from an inherited or default 0.
                state.ChildPlacements[child] = new ChildPlacement(
                    Grid.GetColumn(child),
                    Grid.GetRow(child),
                    Grid.GetColumnSpan(child),
                    Grid.GetRowSpan(child),
                    child.ReadLocalValue(Grid.ColumnProperty) != DependencyProperty.UnsetValue,
                    child.ReadLocalValue(Grid.RowProperty) != DependencyProperty.UnsetValue,
                    child.ReadLocalValue(Grid.ColumnSpanProperty) != DependencyProperty.UnsetValue,
                    child.ReadLocalValue(Grid.RowSpanProperty) != DependencyProperty.UnsetValue);
            }

            return state;
        }
    }

    /// <summary>
    /// Keeps only the sizing values and SharedSizeGroup that RestoreWideLayout copies back onto a
    /// new ColumnDefinition.
    /// </summary>
    private readonly record struct ColumnSnapshot(
        GridLength Width,
        double MinWidth,
        double MaxWidth,
        string? SharedSizeGroup);

    /// <summary>
    /// Keeps only the height and its limits, which are all RestoreWideLayout sets on a new
    /// RowDefinition.
    /// </summary>
    private readonly record struct RowSnapshot(
        GridLength Height,
        double MinHeight,
        double MaxHeight);

    /// <summary>
    /// Column is also the value the compact reflow tests against the secondary column.
    /// </summary>
    private readonly record struct ChildPlacement(
        int Column,
        int Row,
        int ColumnSpan,
        int RowSpan,
        bool HasLocalColumn,
        bool HasLocalRow,
        bool HasLocalColumnSpan,
        bool HasLocalRowSpan);
}
