/*
 * A multi-select ListBox whose items each show a SelectableFileCard found inside the item's
 * container, and which keeps each card's IsSelected in step with its ListBoxItem. Only one
 * realized card at a time is a tab stop, so Tab enters the list once and the arrow keys move
 * between cards. Arrow, Home, End, Delete and Alt+Up/Down on a focused card either move focus or
 * run the bound remove and reorder commands. Refocusing after a command runs is deferred through
 * the Dispatcher so that it sees the updated items. Container generation, item changes and
 * selection changes all queue RefreshCardMetadata, which links each card to the list, sets its
 * position-in-set numbers and picks the card that holds the tab stop. UI Automation reports each
 * item as a CheckBox whose toggle state follows its card.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BraroFen.Controls;

public sealed class AccessibleFileList : ListBox
{
    public static readonly DependencyProperty RemoveItemCommandProperty =
        DependencyProperty.Register(nameof(RemoveItemCommand), typeof(ICommand), typeof(AccessibleFileList), new PropertyMetadata(null));

    public static readonly DependencyProperty MoveItemUpCommandProperty =
        DependencyProperty.Register(nameof(MoveItemUpCommand), typeof(ICommand), typeof(AccessibleFileList), new PropertyMetadata(null));

    public static readonly DependencyProperty MoveItemDownCommandProperty =
        DependencyProperty.Register(nameof(MoveItemDownCommand), typeof(ICommand), typeof(AccessibleFileList), new PropertyMetadata(null));

    /// <summary>
    /// Receives focus after Delete when the list becomes empty, or when the card at the clamped
    /// index cannot take focus.
    /// </summary>
    public static readonly DependencyProperty FocusAfterRemovalTargetProperty =
        DependencyProperty.Register(nameof(FocusAfterRemovalTarget), typeof(UIElement), typeof(AccessibleFileList), new PropertyMetadata(null));

    public AccessibleFileList()
    {
        // An implicit style keyed to ListBox does not apply to a derived type by itself, so the
        // style is pulled in explicitly.
        SetResourceReference(StyleProperty, typeof(ListBox));
        // SetCurrentValue is used here and below so that values set in XAML or through bindings
        // still win.
        SetCurrentValue(SelectionModeProperty, SelectionMode.Multiple);
        SetCurrentValue(IsTabStopProperty, true);
        // With Once, Tab enters and leaves the list as one stop. With Contained, arrow navigation
        // cannot move out of the list.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Once);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Contained);

        Loaded += OnLoaded;
        ItemContainerGenerator.StatusChanged += OnGeneratorStatusChanged;
        // Registered as a routed handler, so focus moving to any descendant card is seen here as
        // well as focus on the list itself.
        AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus));
    }

    public ICommand? RemoveItemCommand
    {
        get => (ICommand?)GetValue(RemoveItemCommandProperty);
        set => SetValue(RemoveItemCommandProperty, value);
    }

    public ICommand? MoveItemUpCommand
    {
        get => (ICommand?)GetValue(MoveItemUpCommandProperty);
        set => SetValue(MoveItemUpCommandProperty, value);
    }

    public ICommand? MoveItemDownCommand
    {
        get => (ICommand?)GetValue(MoveItemDownCommandProperty);
        set => SetValue(MoveItemDownCommandProperty, value);
    }

    public UIElement? FocusAfterRemovalTarget
    {
        get => (UIElement?)GetValue(FocusAfterRemovalTargetProperty);
        set => SetValue(FocusAfterRemovalTargetProperty, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new AccessibleFileListAutomationPeer(this);
    }

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);

        if (element is ListBoxItem listBoxItem)
        {
            // Containers stay out of the tab order so that keyboard focus lands on the card inside
            // them.
            listBoxItem.SetCurrentValue(IsTabStopProperty, false);
        }

        QueueMetadataRefresh();
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        if (element is ListBoxItem listBoxItem)
        {
            var card = FindDescendant<SelectableFileCard>(listBoxItem);

            // The card is detached only while it still points at this list, so a card that has
            // already been claimed by another list is left alone.
            if (card is not null && ReferenceEquals(card.OwningFileList, this))
            {
                card.OwningFileList = null;
            }
        }

        base.ClearContainerForItemOverride(element, item);
        QueueMetadataRefresh();
    }

    protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        QueueMetadataRefresh();
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);

        // Each added or removed item also raises a toggle-state change for automation clients,
        // matching the CheckBox role reported by the item peers.
        foreach (var item in e.AddedItems)
        {
            SetCardSelection(item, true);
            RaiseEffectiveItemSelectionChanged(item, false, true);
        }

        foreach (var item in e.RemovedItems)
        {
            SetCardSelection(item, false);
            RaiseEffectiveItemSelectionChanged(item, true, false);
        }

        QueueMetadataRefresh();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is SelectableFileCard focusedCard)
        {
            // While Alt is held, WPF reports the key as Key.System and puts the real key in
            // SystemKey. Without this step Alt+Up/Down would never match.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (TryHandleCardKey(focusedCard, key, Keyboard.Modifiers))
            {
                e.Handled = true;
                return;
            }
        }

        base.OnKeyDown(e);
    }

    internal bool TryHandleCardKey(
        SelectableFileCard card,
        Key key,
        ModifierKeys modifiers)
    {
        // Returns -1 when the card is not inside one of this list's containers. Such keys fall
        // through to the base ListBox handling.
        var index = IndexOfCard(card);

        if (index < 0)
        {
            return false;
        }

        // Only Alt on its own counts, so Alt+Shift+Up is not treated as a reorder.
        var altModifier = modifiers == ModifierKeys.Alt;

        if (altModifier && key is Key.Up or Key.Down)
        {
            var command = key == Key.Up ? MoveItemUpCommand : MoveItemDownCommand;
            return ExecuteReorderCommand(command, card);
        }

        // Ctrl and Shift combinations are left to the base ListBox handling, for example
        // Shift+Down for range selection.
        if (modifiers != ModifierKeys.None)
        {
            return false;
        }

        // Left and Right are mirrored under right-to-left flow. For example, Left on index 2
        // focuses index 3 under RTL and index 1 under LTR. An index out of range makes FocusItem
        // return false, so the key is not handled.
        return key switch
        {
            Key.Up => FocusItem(index - 1),
            Key.Down => FocusItem(index + 1),
            Key.Left => FocusItem(index + (FlowDirection == FlowDirection.RightToLeft ? 1 : -1)),
            Key.Right => FocusItem(index + (FlowDirection == FlowDirection.RightToLeft ? -1 : 1)),
            Key.Home => FocusItem(0),
            Key.End => FocusItem(Items.Count - 1),
            Key.Delete => ExecuteRemoveCommand(card, index),
            _ => false
        };
    }

    /// <summary>
    /// Copies the card's selection onto its container only when the container belongs to this list,
    /// then makes that card the only tab stop. The OnSelectionChanged this triggers finds the card
    /// already matching, so it sets nothing back.
    /// </summary>
    internal void SynchronizeCardSelection(SelectableFileCard card)
    {
        var listBoxItem = FindAncestor<ListBoxItem>(card);

        if (listBoxItem is null ||
            ItemsControl.ItemsControlFromItemContainer(listBoxItem) is not AccessibleFileList owner ||
            !ReferenceEquals(owner, this))
        {
            return;
        }

        if (listBoxItem.IsSelected != card.IsSelected)
        {
            listBoxItem.SetCurrentValue(ListBoxItem.IsSelectedProperty, card.IsSelected);
        }

        UpdateRovingTabStops(card);
    }

    internal void SelectOnly(SelectableFileCard card)
    {
        // UnselectAll runs OnSelectionChanged before this card is set, which clears every other
        // realized card.
        UnselectAll();
        card.SetCurrentValue(SelectableFileCard.IsSelectedProperty, true);
        SynchronizeCardSelection(card);
    }

    internal SelectableFileCard? GetCardForItem(object item)
    {
        var index = Items.IndexOf(item);
        // Returns null for an unknown item or one whose container has not been realized.
        return index >= 0 ? GetCard(index) : null;
    }

    internal bool FocusItemFromAutomation(object item)
    {
        var index = Items.IndexOf(item);
        return index >= 0 && FocusItem(index);
    }

    internal static AccessibleFileList? FindAncestor(DependencyObject source)
    {
        return FindAncestor<AccessibleFileList>(source);
    }

    /// <summary>
    /// The search starts with source itself. It climbs visual parents, and logical parents for
    /// elements that are not Visual or Visual3D.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is T typed)
            {
                return typed;
            }
        }

        return null;
    }

    private static DependencyObject? GetParent(DependencyObject current)
    {
        return current is Visual or Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RefreshCardMetadata();
    }

    private void OnGeneratorStatusChanged(object? sender, EventArgs e)
    {
        // This status is reached after each generation pass, for example when a virtualizing panel
        // realizes more items while scrolling, so newly created cards get their metadata too.
        if (ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
        {
            QueueMetadataRefresh();
        }
    }

    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (ReferenceEquals(e.NewFocus, this) && Items.Count > 0)
        {
            // Focus that lands on the list itself is forwarded to the selected item, or to the
            // first item, once the current focus change has finished.
            Dispatcher.BeginInvoke(() => FocusItem(SelectedIndex >= 0 ? SelectedIndex : 0), System.Windows.Threading.DispatcherPriority.Input);
        }
        else if (e.NewFocus is SelectableFileCard card && IndexOfCard(card) >= 0)
        {
            UpdateRovingTabStops(card);
        }
    }

    private void QueueMetadataRefresh()
    {
        // Loaded priority runs after pending layout and rendering, so containers and card
        // templates exist by then. Each call queues a separate refresh.
        Dispatcher.BeginInvoke(new Action(RefreshCardMetadata), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// For each realized container, sets 1-based position numbers on both the container and its
    /// card: the third of five items gets PositionInSet 3 and SizeOfSet 5. The card's IsSelected is
    /// pushed onto the container, not the other way round. The tab stop goes to the focused card,
    /// otherwise to the first selected card, otherwise to the card at index 0.
    /// </summary>
    private void RefreshCardMetadata()
    {
        SelectableFileCard? activeCard = null;

        for (var index = 0; index < Items.Count; index++)
        {
            if (GetContainer(index) is not { } container)
            {
                continue;
            }

            AutomationProperties.SetPositionInSet(container, index + 1);
            AutomationProperties.SetSizeOfSet(container, Items.Count);

            if (FindDescendant<SelectableFileCard>(container) is not { } card)
            {
                continue;
            }

            card.OwningFileList = this;
            AutomationProperties.SetPositionInSet(card, index + 1);
            AutomationProperties.SetSizeOfSet(card, Items.Count);

            if (string.IsNullOrWhiteSpace(card.StatusText))
            {
                // When the card has no status text, its help text is reported as the item status
                // instead.
                AutomationProperties.SetItemStatus(card, AutomationProperties.GetHelpText(card));
            }

            if (container.IsSelected != card.IsSelected)
            {
                container.SetCurrentValue(ListBoxItem.IsSelectedProperty, card.IsSelected);
            }

            // This reads as focused OR (no card chosen yet AND selected). A focused card replaces
            // an earlier selected card, but a later selected card never replaces an earlier one.
            if (card.IsKeyboardFocused ||
                activeCard is null && card.IsSelected)
            {
                activeCard = card;
            }
        }

        // This is null when item 0 has no realized card. Every tab stop is then cleared.
        activeCard ??= GetCard(0);
        UpdateRovingTabStops(activeCard);
    }

    private void UpdateRovingTabStops(SelectableFileCard? activeCard)
    {
        for (var index = 0; index < Items.Count; index++)
        {
            if (GetCard(index) is { } card)
            {
                // Only realized cards are visited, and cards that are not realized keep their old
                // IsTabStop value.
                card.SetCurrentValue(IsTabStopProperty, ReferenceEquals(card, activeCard));
            }
        }
    }

    private void SetCardSelection(object item, bool isSelected)
    {
        // An unknown item gives -1, and GetCard then returns null. Equal values are skipped so
        // nothing is set again unnecessarily.
        var index = Items.IndexOf(item);

        if (GetCard(index) is { } card && card.IsSelected != isSelected)
        {
            card.SetCurrentValue(SelectableFileCard.IsSelectedProperty, isSelected);
        }
    }

    private void RaiseEffectiveItemSelectionChanged(object item, bool oldValue, bool newValue)
    {
        // FromElement returns only a peer that already exists, so no events are raised until an
        // automation client has created the list's peer.
        if (UIElementAutomationPeer.FromElement(this) is AccessibleFileListAutomationPeer peer)
        {
            peer.RaiseToggleStateChanged(item, oldValue, newValue);
        }
    }

    private bool FocusItem(int index)
    {
        if (index < 0 || index >= Items.Count)
        {
            return false;
        }

        // ScrollIntoView followed by UpdateLayout makes a virtualized container exist before the
        // card is looked up.
        ScrollIntoView(Items[index]);
        UpdateLayout();

        if (GetCard(index) is not { } card ||
            !card.IsEnabled ||
            !card.IsVisible)
        {
            return false;
        }

        UpdateRovingTabStops(card);
        card.BringIntoView();
        // Counts as success if the card ends up focused even though Focus() returned false.
        return card.Focus() || ReferenceEquals(Keyboard.FocusedElement, card);
    }

    /// <summary>
    /// Returns true as soon as the command runs, whatever focus does afterwards. The deferred step
    /// focuses the same index, clamped to the new last item. For example, removing index 4 of five
    /// items leaves four, and Min(4, 3) = 3.
    /// </summary>
    private bool ExecuteRemoveCommand(SelectableFileCard card, int originalIndex)
    {
        var command = RemoveItemCommand;
        var parameter = GetCommandParameter(card);

        if (command is null || !command.CanExecute(parameter))
        {
            return false;
        }

        command.Execute(parameter);

        Dispatcher.BeginInvoke(() =>
        {
            if (Items.Count > 0)
            {
                if (!FocusItem(Math.Min(originalIndex, Items.Count - 1)))
                {
                    FocusAfterRemovalTarget?.Focus();
                }
            }
            else
            {
                FocusAfterRemovalTarget?.Focus();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);

        return true;
    }

    private bool ExecuteReorderCommand(ICommand? command, SelectableFileCard card)
    {
        var parameter = GetCommandParameter(card);

        if (command is null || !command.CanExecute(parameter))
        {
            return false;
        }

        command.Execute(parameter);

        // After the move, the card may sit at a new index. If its container was regenerated, the
        // item is found again by the command parameter instead.
        Dispatcher.BeginInvoke(() =>
        {
            var index = IndexOfCard(card);

            if (index < 0)
            {
                index = Items.IndexOf(parameter);
            }

            if (index >= 0)
            {
                FocusItem(index);
            }
        }, System.Windows.Threading.DispatcherPriority.Input);

        return true;
    }

    private object? GetCommandParameter(SelectableFileCard card)
    {
        // The DataContext of the card is normally the item itself. Otherwise the item is read from
        // the enclosing container.
        if (card.DataContext is not null)
        {
            return card.DataContext;
        }

        if (FindAncestor<ListBoxItem>(card) is { } listBoxItem)
        {
            return ItemContainerGenerator.ItemFromContainer(listBoxItem);
        }

        return null;
    }

    private int IndexOfCard(SelectableFileCard card)
    {
        if (FindAncestor<ListBoxItem>(card) is { } listBoxItem &&
            ItemsControl.ItemsControlFromItemContainer(listBoxItem) is AccessibleFileList owner &&
            ReferenceEquals(owner, this))
        {
            return ItemContainerGenerator.IndexFromContainer(listBoxItem);
        }

        return -1;
    }

    private ListBoxItem? GetContainer(int index)
    {
        return index >= 0 && index < Items.Count
            ? ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem
            : null;
    }

    private SelectableFileCard? GetCard(int index)
    {
        return GetContainer(index) is { } container
            ? FindDescendant<SelectableFileCard>(container)
            : null;
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // A depth-first search in pre-order over the visual tree only, returning the first match.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);

            if (child is T typed)
            {
                return typed;
            }

            if (FindDescendant<T>(child) is { } descendant)
            {
                return descendant;
            }
        }

        return null;
    }

    private sealed class AccessibleFileListAutomationPeer : ListBoxAutomationPeer
    {
        private readonly AccessibleFileList _ownerList;

        public AccessibleFileListAutomationPeer(AccessibleFileList owner) : base(owner)
        {
            _ownerList = owner;
        }

        protected override ItemAutomationPeer CreateItemAutomationPeer(object item)
        {
            return new AccessibleFileListItemAutomationPeer(item, this, _ownerList);
        }

        internal void RaiseToggleStateChanged(object item, bool oldValue, bool newValue)
        {
            // GetChildren may create the item peers. No event is raised when no peer matches the
            // item.
            var peer = GetChildren()?
                .OfType<AccessibleFileListItemAutomationPeer>()
                .FirstOrDefault(peer => peer.Represents(item));

            peer?.RaiseToggleStateChanged(oldValue, newValue);
        }
    }

    /// <summary>
    /// Reports each item as a CheckBox with the Toggle pattern. Most of its values come from the
    /// card's own peer and fall back to the ListBoxItem defaults.
    /// </summary>
    private sealed class AccessibleFileListItemAutomationPeer : ListBoxItemAutomationPeer, IToggleProvider
    {
        private readonly AccessibleFileList _ownerList;

        public AccessibleFileListItemAutomationPeer(
            object item,
            SelectorAutomationPeer parentPeer,
            AccessibleFileList ownerList) : base(item, parentPeer)
        {
            _ownerList = ownerList;
            FileItem = item;
        }

        private object FileItem { get; }

        private SelectableFileCard? Card => _ownerList.GetCardForItem(FileItem);

        /// <summary>
        /// Reads Off when the item's card is not realized.
        /// </summary>
        public ToggleState ToggleState =>
            Card?.IsSelected == true ? ToggleState.On : ToggleState.Off;

        public override object? GetPattern(PatternInterface patternInterface)
        {
            return patternInterface == PatternInterface.Toggle ? this : base.GetPattern(patternInterface);
        }

        public void Toggle()
        {
            if (Card is not { } card || !card.IsEnabled)
            {
                throw new ElementNotEnabledException();
            }

            // Automation clients can call this from another thread, so the toggle runs
            // synchronously on the card's dispatcher.
            card.Dispatcher.Invoke(card.ToggleSelection);
        }

        internal void RaiseToggleStateChanged(bool oldValue, bool newValue)
        {
            RaisePropertyChangedEvent(
                TogglePatternIdentifiers.ToggleStateProperty,
                oldValue ? ToggleState.On : ToggleState.Off,
                newValue ? ToggleState.On : ToggleState.Off);
        }

        internal bool Represents(object candidate)
        {
            // Equals also matches items that are equal by value but are different instances.
            return ReferenceEquals(FileItem, candidate) || Equals(FileItem, candidate);
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.CheckBox;
        }

        protected override string GetClassNameCore()
        {
            return "CheckBox";
        }

        protected override string GetNameCore()
        {
            var name = GetCardPeer()?.GetName();
            return string.IsNullOrEmpty(name) ? base.GetNameCore() : name;
        }

        protected override string GetHelpTextCore()
        {
            var helpText = GetCardPeer()?.GetHelpText();
            return string.IsNullOrEmpty(helpText) ? base.GetHelpTextCore() : helpText;
        }

        protected override string GetItemStatusCore()
        {
            var itemStatus = GetCardPeer()?.GetItemStatus();
            return string.IsNullOrEmpty(itemStatus) ? base.GetItemStatusCore() : itemStatus;
        }

        protected override int GetPositionInSetCore()
        {
            // A null or non-positive value from the card peer fails the pattern, and the base
            // value is used instead.
            return GetCardPeer()?.GetPositionInSet() is > 0 and var position
                ? position
                : base.GetPositionInSetCore();
        }

        protected override int GetSizeOfSetCore()
        {
            return GetCardPeer()?.GetSizeOfSet() is > 0 and var size
                ? size
                : base.GetSizeOfSetCore();
        }

        protected override bool IsKeyboardFocusableCore()
        {
            return Card is { Focusable: true, IsEnabled: true, IsVisible: true };
        }

        protected override bool HasKeyboardFocusCore()
        {
            return Card?.IsKeyboardFocused == true;
        }

        protected override bool IsEnabledCore()
        {
            return Card?.IsEnabled ?? base.IsEnabledCore();
        }

        protected override void SetFocusCore()
        {
            // The focus request is marshalled onto the list's thread, and the base focus is used
            // if the card cannot take focus.
            var focused = _ownerList.Dispatcher.Invoke(() => _ownerList.FocusItemFromAutomation(FileItem));

            if (!focused)
            {
                base.SetFocusCore();
            }
        }

        protected override List<AutomationPeer>? GetChildrenCore()
        {
            if (GetCardPeer()?.GetChildren() is not { } cardChildren)
            {
                return null;
            }

            // The card's own CheckBox and Text children are dropped, and only its remaining
            // children are exposed. An empty result becomes null.
            var children = cardChildren
                .Where(child => child.GetAutomationControlType() is not AutomationControlType.CheckBox and not AutomationControlType.Text)
                .ToList();

            return children.Count == 0 ? null : children;
        }

        private AutomationPeer? GetCardPeer()
        {
            // Reuses the card's existing peer or creates one. EventsSource is then pointed at this
            // item peer so that events from the card surface as coming from the item.
            AutomationPeer? peer = Card is { } card
                ? UIElementAutomationPeer.FromElement(card) ?? UIElementAutomationPeer.CreatePeerForElement(card)
                : null;

            if (peer is not null && !Equals(peer.EventsSource, this))
            {
                peer.EventsSource = this;
            }

            return peer;
        }
    }
}
