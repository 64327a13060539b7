/*
 * A content control that acts as a selectable card. A left click that does not turn into a drag
 * flips IsSelected, and so does Space or Enter while the card itself has focus. Clicks that land
 * on a nested button or text box are left to that control. The press, move and release handlers
 * share pointerSelectionArmed and pointerDownPosition, so a release can toggle only after a press
 * has armed the gesture. Each IsSelected change raises toggle and selection-item events on the
 * card's automation peer, then calls SynchronizeCardSelection on the owning AccessibleFileList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BraroFen.Controls;

public sealed class SelectableFileCard : ContentControl
{
    /// <summary>
    /// Binds two-way by default, so a binding with no explicit Mode gets toggles written back to
    /// its source. The change callback runs for every effective change, whether it comes from a
    /// click, a key, a binding or automation.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(
            nameof(IsSelected),
            typeof(bool),
            typeof(SelectableFileCard),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsSelectedChanged));

    /// <summary>
    /// Defaults to empty. Its callback copies each new value into AutomationProperties.ItemStatus.
    /// </summary>
    public static readonly DependencyProperty StatusTextProperty =
        DependencyProperty.Register(
            nameof(StatusText),
            typeof(string),
            typeof(SelectableFileCard),
            new PropertyMetadata(string.Empty, OnStatusTextChanged));

    /// <summary>
    /// Press position relative to the card, read only while pointerSelectionArmed is true to
    /// measure how far the pointer has moved.
    /// </summary>
    private Point pointerDownPosition;
    /// <summary>
    /// True from a press that may become a selection click until its release. A drag past the
    /// system threshold clears it, and so does any release.
    /// </summary>
    private bool pointerSelectionArmed;

    public SelectableFileCard()
    {
        // Must be focusable, because OnKeyDown toggles only when the card itself is
        // Keyboard.FocusedElement.
        Focusable = true;
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        // Null becomes empty only through this setter; bindings and direct SetValue calls do not
        // pass through it.
        set => SetValue(StatusTextProperty, value ?? string.Empty);
    }

    /// <summary>
    /// Explicit owner. When it is null, each lookup falls back to AccessibleFileList.FindAncestor.
    /// </summary>
    internal AccessibleFileList? OwningFileList { get; set; }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new SelectableFileCardAutomationPeer(this);
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        // Arms only for an enabled card and a press whose source is not inside a button or text
        // box within this card, so those controls keep their own clicks.
        pointerSelectionArmed = IsEnabled && !IsInteractiveDescendant(e.OriginalSource as DependencyObject);
        if (pointerSelectionArmed)
        {
            pointerDownPosition = e.GetPosition(this);
            // Handling the tunnelling press makes the matching bubbling MouseLeftButtonDown arrive
            // already handled. This happens only when a list is found, so a standalone card lets
            // the press through.
            if (OwningFileList is not null || AccessibleFileList.FindAncestor(this) is not null)
            {
                e.Handled = true;
            }
        }
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (!pointerSelectionArmed || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(this);
        // Example: with a horizontal minimum of 4, a press at x=10 followed by a move to x=14
        // disarms the gesture, and the release does not toggle. A move to x=13 keeps it armed.
        if (Math.Abs(position.X - pointerDownPosition.X) >= SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(position.Y - pointerDownPosition.Y) >= SystemParameters.MinimumVerticalDragDistance)
        {
            pointerSelectionArmed = false;
        }
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // The source is checked again because a press on the card body can be released over a
        // nested button or text box. The flag is cleared on every path so the next press starts
        // fresh.
        if (!pointerSelectionArmed
            || IsInteractiveDescendant(e.OriginalSource as DependencyObject))
        {
            pointerSelectionArmed = false;
            return;
        }

        pointerSelectionArmed = false;
        ToggleSelection();
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Requiring focus on the card itself keeps Space or Enter that bubbles up from a focused
        // child from toggling the card.
        if ((e.Key == Key.Space || e.Key == Key.Enter)
            && IsEnabled
            && Keyboard.FocusedElement == this)
        {
            ToggleSelection();
            e.Handled = true;
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // HelpText becomes ItemStatus only while StatusText is blank. Once StatusText has text,
        // OnStatusTextChanged sets ItemStatus instead.
        if (e.Property == AutomationProperties.HelpTextProperty && string.IsNullOrWhiteSpace(StatusText))
        {
            AutomationProperties.SetItemStatus(this, e.NewValue as string ?? string.Empty);
        }
    }

    /// <summary>
    /// Shared by the click, keyboard and automation Toggle paths. It does nothing on a disabled
    /// card.
    /// </summary>
    internal void ToggleSelection()
    {
        if (!IsEnabled)
        {
            return;
        }

        // SetCurrentValue changes the value without replacing a binding or setter on IsSelected,
        // so a two-way binding stays attached and receives the new value.
        SetCurrentValue(IsSelectedProperty, !IsSelected);
    }

    private static void OnIsSelectedChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not SelectableFileCard card)
        {
            return;
        }

        // FromElement returns a peer only if one was already created, so no automation events are
        // raised for a card no client has asked about.
        if (UIElementAutomationPeer.FromElement(card) is SelectableFileCardAutomationPeer cardPeer)
        {
            cardPeer.RaiseSelectionStateChanged((bool)e.OldValue, (bool)e.NewValue);
        }

        // Automation events fire first; the list is synchronised after them. With no list found,
        // the change stays local to the card.
        var list = card.OwningFileList ?? AccessibleFileList.FindAncestor(card);
        if (list is null)
        {
            return;
        }

        list.SynchronizeCardSelection(card);
    }

    private static void OnStatusTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not SelectableFileCard card)
        {
            return;
        }

        AutomationProperties.SetItemStatus(card, e.NewValue as string ?? string.Empty);
    }

    private static bool IsInteractiveDescendant(DependencyObject? source)
    {
        // Walks from the clicked element up towards the card. Reaching any SelectableFileCard,
        // including a nested one, first means the click was on plain content.
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is SelectableFileCard)
            {
                return false;
            }

            if (current is System.Windows.Controls.Primitives.ButtonBase
                || current is System.Windows.Controls.Primitives.TextBoxBase)
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? GetParent(DependencyObject current)
    {
        // Visual and Visual3D objects walk the visual tree. Other objects, such as text content
        // elements, have no visual parent, so their logical parent continues the walk.
        return current is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current);
    }

    /// <summary>
    /// Exposes the card both as a toggle and as a selection item, and both patterns read and write
    /// the same IsSelected value.
    /// </summary>
    private sealed class SelectableFileCardAutomationPeer :
        FrameworkElementAutomationPeer,
        IToggleProvider,
        ISelectionItemProvider
    {
        public SelectableFileCardAutomationPeer(SelectableFileCard owner)
            : base(owner)
        {
        }

        private SelectableFileCard Card => (SelectableFileCard)Owner;

        public ToggleState ToggleState => Card.IsSelected ? ToggleState.On : ToggleState.Off;

        bool ISelectionItemProvider.IsSelected => Card.IsSelected;

        /// <summary>
        /// Returns the list's provider, creating the list's peer when none exists yet. It returns
        /// null when no list is found.
        /// </summary>
        IRawElementProviderSimple ISelectionItemProvider.SelectionContainer
        {
            get
            {
                var list = Card.OwningFileList ?? AccessibleFileList.FindAncestor(Card);
                if (list is null)
                {
                    return null!;
                }

                var listPeer = UIElementAutomationPeer.FromElement(list)
                    ?? UIElementAutomationPeer.CreatePeerForElement(list);
                return listPeer is not null
                    ? ProviderFromPeer(listPeer)!
                    : null!;
            }
        }

        /// <summary>
        /// This one object answers both the Toggle and the SelectionItem pattern requests.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface)
        {
            if (patternInterface == PatternInterface.Toggle
                || patternInterface == PatternInterface.SelectionItem)
            {
                return this;
            }

            return base.GetPattern(patternInterface);
        }

        public void Toggle()
        {
            if (!Card.IsEnabled)
            {
                throw new ElementNotEnabledException();
            }

            // Dispatcher.Invoke runs the toggle on the card's UI thread. When the caller is
            // already on that thread, Invoke runs it directly.
            Card.Dispatcher.Invoke(Card.ToggleSelection);
        }

        void ISelectionItemProvider.AddToSelection()
        {
            SetSelected(true, selectOnly: false);
        }

        void ISelectionItemProvider.RemoveFromSelection()
        {
            SetSelected(false, selectOnly: false);
        }

        void ISelectionItemProvider.Select()
        {
            SetSelected(true, selectOnly: true);
        }

        /// <summary>
        /// Both events carry the same old and new pair, so clients watching either pattern see the
        /// change.
        /// </summary>
        internal void RaiseSelectionStateChanged(bool oldValue, bool newValue)
        {
            RaisePropertyChangedEvent(
                TogglePatternIdentifiers.ToggleStateProperty,
                oldValue ? ToggleState.On : ToggleState.Off,
                newValue ? ToggleState.On : ToggleState.Off);
            RaisePropertyChangedEvent(
                SelectionItemPatternIdentifiers.IsSelectedProperty,
                oldValue,
                newValue);
        }

        protected override string GetClassNameCore()
        {
            return "SelectableFileCard";
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.CheckBox;
        }

        /// <summary>
        /// Child peers of type CheckBox are dropped so a nested check box is not announced as a
        /// second toggle. An empty result is returned as null.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore()
        {
            var children = base.GetChildrenCore();
            if (children is null)
            {
                return null;
            }

            var filtered = children
                .Where(child => child.GetAutomationControlType() != AutomationControlType.CheckBox)
                .ToList();
            return filtered.Count == 0 ? null : filtered;
        }

        /// <summary>
        /// Select with a list found delegates to list.SelectOnly and does not set the value itself.
        /// Without a list, Select only sets true. Add and Remove always set the value directly.
        /// </summary>
        private void SetSelected(bool selected, bool selectOnly)
        {
            if (!Card.IsEnabled)
            {
                throw new ElementNotEnabledException();
            }

            Card.Dispatcher.Invoke(() =>
            {
                var list = Card.OwningFileList ?? AccessibleFileList.FindAncestor(Card);
                if (selectOnly && list is not null)
                {
                    list.SelectOnly(Card);
                    return;
                }

                Card.SetCurrentValue(IsSelectedProperty, selected);
            });
        }
    }
}
