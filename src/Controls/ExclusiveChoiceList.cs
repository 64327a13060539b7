/*
 * A single-selection ListBox that behaves as a radio group. A left-button press on an enabled,
 * visible item commits the selection at once, captures the mouse to that container until release,
 * and queues keyboard focus onto the same item. Arrow, Home, End, Enter and Space move focus and
 * selection together through FocusAndSelect. The fields _activePointerItem and
 * _capturedPointerContainer hold an in-progress press; they are cleared on release, on capture
 * loss, or when the pressed item leaves Items. Preparing a container stamps OwningList on it.
 * Generator status changes, container preparation and item changes all queue a pass that writes
 * position and set size for UI Automation.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BraroFen.Controls;

/// <summary>
/// Exclusive choice list: a ListBox with SelectionMode.Single coerced, whose
/// items are exposed to UI Automation as radio buttons. The pointer path commits
/// the selection on press and captures the mouse until release; the keyboard path
/// moves focus and selection together (radio-group semantics).
/// </summary>
public sealed class ExclusiveChoiceList : ListBox
{
    /// <summary>
    /// Data item under the current press; non-null only between a committed press and its release
    /// or capture loss.
    /// </summary>
    private object? _activePointerItem;
    private ExclusiveChoiceListItem? _capturedPointerContainer;
    /// <summary>
    /// Pending deferred-focus operation. The generation counter below lets a queued callback detect
    /// that a newer press has superseded it.
    /// </summary>
    private DispatcherOperation? _pointerFocusOperation;
    private long _pointerFocusGeneration;

    static ExclusiveChoiceList()
    {
        // The coerce callback always returns Single, so setting Multiple or Extended from XAML or
        // code has no effect.
        SelectionModeProperty.OverrideMetadata(typeof(ExclusiveChoiceList), new FrameworkPropertyMetadata(
            SelectionMode.Single,
            null,
            static (_, _) => SelectionMode.Single));
    }

    public ExclusiveChoiceList()
    {
        SetResourceReference(StyleProperty, typeof(ListBox));
        // Once makes the whole list a single Tab stop; Contained keeps arrow-key navigation from
        // leaving the list.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Once);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Contained);

        // Containers can be generated later than the item change that caused them, so positions
        // are refreshed again whenever the generator's status changes.
        ItemContainerGenerator.StatusChanged += (_, _) => QueuePositionRefresh();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ExclusiveChoiceListAutomationPeer(this);

    protected override bool IsItemItsOwnContainerOverride(object item) => item is ExclusiveChoiceListItem;

    protected override DependencyObject GetContainerForItemOverride() => new ExclusiveChoiceListItem();

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is ExclusiveChoiceListItem choice)
        {
            // OwningList lets the item's peer find this list, and TryCommitPointerSelection
            // rejects containers that belong to another list.
            choice.OwningList = this;
        }
        QueuePositionRefresh();
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        // Clears OwningList only if it still points at this list, so a container already
        // reassigned to another list keeps its new owner.
        if (element is ExclusiveChoiceListItem choice && ReferenceEquals(choice.OwningList, this))
        {
            choice.OwningList = null;
        }

        base.ClearContainerForItemOverride(element, item);
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);

        // If the pressed item was removed, the press is ended, which releases capture and clears
        // the press state.
        if (_activePointerItem is not null && FindItemIndexByIdentity(_activePointerItem) < 0)
        {
            EndPointerSelection();
        }

        QueuePositionRefresh();
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        // Bails out for already handled events, mouse events promoted from stylus or touch
        // (StylusDevice set), a disabled list, sources outside any ExclusiveChoiceListItem, or a
        // commit that was rejected.
        if (e.Handled ||
            e.StylusDevice is not null ||
            !IsEnabled ||
            !(e.OriginalSource is DependencyObject source) ||
            ItemsControl.ContainerFromElement(this, source) is not ExclusiveChoiceListItem container ||
            !TryCommitPointerSelection(container))
        {
            return;
        }

        // Ends any earlier press first, releasing its capture, before recording the new one.
        EndPointerSelection();
        _activePointerItem = ItemContainerGenerator.ItemFromContainer(container);
        _capturedPointerContainer = container;
        // SubTree capture lets the container and its descendants keep receiving mouse input while
        // the button is held. Marking the event handled stops the ListBox's own press handling
        // from running.
        Mouse.Capture(container, CaptureMode.SubTree);
        e.Handled = true;
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // Only releases that follow a press committed here are consumed; any other release passes
        // through untouched.
        if (_activePointerItem is null || e.StylusDevice is not null)
        {
            return;
        }
        e.Handled = true;
        EndPointerSelection();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Capture that moved to some other element drops the press state without calling
        // Mouse.Capture again, so the new capture owner keeps it.
        if (_activePointerItem is not null && !ReferenceEquals(Mouse.Captured, _capturedPointerContainer))
        {
            ClearPointerSelectionState();
        }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);

        // Runs only when the list itself, not one of its items, gains focus, for example by Tab.
        // Focus is then passed to the selected item, or to the first item if none is selected. The
        // handoff is deferred at Input priority so the current focus change finishes first.
        if (ReferenceEquals(e.NewFocus, this) && Items.Count > 0)
        {
            _ = Dispatcher.BeginInvoke(
                () => FocusAndSelect(SelectedIndex >= 0 ? SelectedIndex : 0),
                DispatcherPriority.Input);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keys reported as Key.System carry the actual key in SystemKey.
        var normalized = e.Key == Key.System ? e.SystemKey : e.Key;
        // Keys this method does not handle fall through to the ListBox's default keyboard
        // handling.
        if (TryHandleChoiceKey(normalized, Keyboard.Modifiers))
        {
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    internal bool TryHandleChoiceKey(Key key, ModifierKeys modifiers)
    {
        // With any modifier held (Shift, Ctrl or Alt), the key is left to base handling; an empty
        // list handles nothing.
        if (modifiers != ModifierKeys.None || Items.Count == 0)
        {
            return false;
        }

        // Anchor the move at the focused container's index, falling back to
        // the selection and then to the first row.
        var focusedContainer = FindFocusedContainer();
        var current = focusedContainer is null
            ? SelectedIndex
            : ItemContainerGenerator.IndexFromContainer(focusedContainer);
        if (current < 0)
        {
            current = 0;
        }

        // Moves do not wrap. With 3 items and focus on index 2, Down gives 3, which is out of
        // range, so the method returns false and the key goes to the base handler. In
        // right-to-left layout, Left gives +1. Enter and Space reselect the current item. Any
        // other key maps to -1 and is not handled.
        var target = key switch
        {
            Key.Up => current - 1,
            Key.Down => current + 1,
            Key.Left => current + (FlowDirection == FlowDirection.RightToLeft ? 1 : -1),
            Key.Right => current + (FlowDirection == FlowDirection.RightToLeft ? -1 : 1),
            Key.Home => 0,
            Key.End => Items.Count - 1,
            Key.Enter or Key.Space => current,
            _ => -1,
        };

        return target >= 0 && target < Items.Count && FocusAndSelect(target);
    }

    // Commit the selection now and move keyboard focus to the same item once
    // input processing has finished.
    internal bool TryCommitPointerSelection(ExclusiveChoiceListItem container)
    {
        if (!IsEnabled || !container.IsEnabled || !container.IsVisible || !ReferenceEquals(container.OwningList, this))
        {
            return false;
        }

        var item = ItemContainerGenerator.ItemFromContainer(container);
        // ItemFromContainer returns UnsetValue for a container that isn't mapped to an item. The
        // identity lookup also confirms that the item is still in Items.
        if (item == DependencyProperty.UnsetValue || FindItemIndexByIdentity(item) < 0)
        {
            return false;
        }

        // SetCurrentValue changes the selection without replacing any binding on SelectedItem.
        SetCurrentValue(SelectedItemProperty, item);
        QueuePointerFocus(item);
        return true;
    }

    private bool FocusAndSelect(int index)
    {
        // ScrollIntoView followed by UpdateLayout realizes a virtualized container synchronously,
        // so ContainerFromIndex can return it on the next line.
        ScrollIntoView(Items[index]);
        UpdateLayout();
        if (ItemContainerGenerator.ContainerFromIndex(index) is not ExclusiveChoiceListItem container ||
            !container.IsEnabled ||
            !container.IsVisible)
        {
            return false;
        }

        // Selection changes only after a usable container is found. Returning false otherwise
        // leaves the key unhandled.
        SetCurrentValue(SelectedIndexProperty, index);
        container.BringIntoView();
        // Focus() can return false while focus already sits inside the container, for example on a
        // child element; that case still counts as success.
        return container.Focus() || container.IsKeyboardFocusWithin;
    }

    private void QueuePointerFocus(object item)
    {
        // Each call bumps the generation and aborts the previous operation if it is still pending.
        // If two presses arrive before the dispatcher runs, the first operation is aborted, and
        // any stale callback fails the generation check, so only the latest press moves focus.
        var generation = ++_pointerFocusGeneration;
        var pendingUpdate = _pointerFocusOperation;
        if (pendingUpdate?.Status == DispatcherOperationStatus.Pending)
        {
            _pointerFocusOperation!.Abort();
        }

        _pointerFocusOperation = Dispatcher.BeginInvoke(
            () =>
            {
                // Cleared first so the next QueuePointerFocus does not try to abort an operation
                // that is already running.
                _pointerFocusOperation = null;
                if (generation != _pointerFocusGeneration)
                {
                    return;
                }

                // The item is looked up again because Items may have changed between the press and
                // this callback.
                var index = FindItemIndexByIdentity(item);
                if (index < 0)
                {
                    return;
                }
                ScrollIntoView(Items[index]);
                UpdateLayout();
                if (ItemContainerGenerator.ContainerFromIndex(index) is not ExclusiveChoiceListItem container ||
                    !container.IsEnabled ||
                    !container.IsVisible)
                {
                    return;
                }

                container.BringIntoView();
                _ = container.Focus();
            },
            DispatcherPriority.Input);
    }

    private int FindItemIndexByIdentity(object item)
    {
        for (var i = 0; i < Items.Count; i++)
        {
            var candidate = Items[i];
            // Reference items match by identity only, so two equal but distinct objects count as
            // different rows. Boxed value types compare with Equals, because boxing breaks
            // reference identity: a separately boxed 5 fails ReferenceEquals but passes Equals.
            if (ReferenceEquals(candidate, item) || item.GetType().IsValueType && Equals(candidate, item))
            {
                return i;
            }
        }

        return -1;
    }

    private void EndPointerSelection()
    {
        // The container is read before the state is cleared. Capture is released only if that
        // container still holds it, so capture taken by another element is left alone.
        var container = _capturedPointerContainer;
        ClearPointerSelectionState();
        if (container is not null && ReferenceEquals(Mouse.Captured, container))
        {
            Mouse.Capture(null);
        }
    }

    private void ClearPointerSelectionState()
    {
        _activePointerItem = null;
        _capturedPointerContainer = null;
    }

    private ExclusiveChoiceListItem? FindFocusedContainer()
    {
        // Linear scan over Items. Unrealized containers return null and are skipped, so a focused
        // item is found only if its container is generated.
        for (var i = 0; i < Items.Count; i++)
        {
            if (ItemContainerGenerator.ContainerFromIndex(i) is ExclusiveChoiceListItem container &&
                container.IsKeyboardFocusWithin)
            {
                return container;
            }
        }
        return null;
    }

    /// <summary>
    /// Loaded priority runs the pass after layout has generated containers. Each queued call runs
    /// one full pass.
    /// </summary>
    private void QueuePositionRefresh() =>
        _ = Dispatcher.BeginInvoke(RefreshPositions, DispatcherPriority.Loaded);

    private void RefreshPositions()
    {
        for (var i = 0; i < Items.Count; i++)
        {
            if (ItemContainerGenerator.ContainerFromIndex(i) is ExclusiveChoiceListItem container)
            {
                // PositionInSet is 1-based; in a 4-item list, index 2 gets position 3 and set size
                // 4.
                AutomationProperties.SetPositionInSet(container, i + 1);
                AutomationProperties.SetSizeOfSet(container, Items.Count);
            }
        }
    }

    private sealed class ExclusiveChoiceListAutomationPeer(ExclusiveChoiceList owner) : ListBoxAutomationPeer(owner)
    {
        /// <summary>
        /// Data items without an instantiated container still report the RadioButton role through
        /// this peer.
        /// </summary>
        protected override ItemAutomationPeer CreateItemAutomationPeer(object item) =>
            new ExclusiveChoiceListDataItemAutomationPeer(item, this);
    }

    /// <summary>
    /// Peer for data items rendered through the public ItemsControl container
    /// contract. It deliberately exposes the same RadioButton role as an
    /// instantiated ExclusiveChoiceListItem container.
    /// </summary>
    private sealed class ExclusiveChoiceListDataItemAutomationPeer(
        object item,
        SelectorAutomationPeer parent) : ListBoxItemAutomationPeer(item, parent)
    {
        private readonly object _choice = item;

        protected override string GetClassNameCore() => "RadioButton";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.RadioButton;
        protected override string GetNameCore()
        {
            // A non-blank name from the base peer wins. Otherwise a string item is used as is, a
            // TextBlock item supplies its Text, and anything else yields an empty name.
            var explicitName = base.GetNameCore();
            if (!string.IsNullOrWhiteSpace(explicitName))
            {
                return explicitName;
            }

            return _choice switch
            {
                string text => text,
                TextBlock textBlock => textBlock.Text,
                _ => string.Empty,
            };
        }
    }
}
