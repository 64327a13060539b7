/*
 * Serves as the item container for ExclusiveChoiceList and presents each item to UI Automation as
 * a radio button that implements the SelectionItem pattern. Selected and Unselected notifications
 * are turned into IsSelected property-changed events on the item's existing peer. Pattern calls
 * write IsSelected on the item's dispatcher. OwningList, which the list sets and clears, lets the
 * peer report its selection container.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace BraroFen.Controls;

/// <summary>
/// Item container of <see cref="ExclusiveChoiceList"/>, exposed to UI Automation
/// as a radio button with the SelectionItem pattern.
/// </summary>
public sealed class ExclusiveChoiceListItem : ListBoxItem
{
    /// <summary>
    /// Set by ExclusiveChoiceList when it prepares the container and cleared when it clears it;
    /// null while the item is not hosted.
    /// </summary>
    internal ExclusiveChoiceList? OwningList { get; set; }

    protected override AutomationPeer OnCreateAutomationPeer() => new ExclusiveChoiceListItemAutomationPeer(this);

    protected override void OnSelected(RoutedEventArgs e)
    {
        base.OnSelected(e);
        RaiseAutomationSelectionChanged(oldValue: false, newValue: true);
    }

    protected override void OnUnselected(RoutedEventArgs e)
    {
        base.OnUnselected(e);
        RaiseAutomationSelectionChanged(oldValue: true, newValue: false);
    }

    private void RaiseAutomationSelectionChanged(bool oldValue, bool newValue)
    {
        // FromElement returns only a peer that already exists, so no event is raised until an
        // automation client has caused a peer to be created.
        if (UIElementAutomationPeer.FromElement(this) is ExclusiveChoiceListItemAutomationPeer peer)
        {
            peer.RaiseSelectionChanged(oldValue, newValue);
        }
    }

    private sealed class ExclusiveChoiceListItemAutomationPeer(ExclusiveChoiceListItem owner)
        : FrameworkElementAutomationPeer(owner), ISelectionItemProvider
    {
        private ExclusiveChoiceListItem Item => (ExclusiveChoiceListItem)Owner;

        public bool IsSelected => Item.IsSelected;

        public IRawElementProviderSimple? SelectionContainer
        {
            get
            {
                // Falls back to the ItemsControl that generated this container when OwningList has
                // not been set yet.
                ExclusiveChoiceList? owningList = Item.OwningList
                    ?? ItemsControl.ItemsControlFromItemContainer(Item) as ExclusiveChoiceList;
                if (owningList is null)
                {
                    return null;
                }

                // Creates the list's peer if none exists yet, so a selection container can still
                // be reported.
                AutomationPeer? peer = UIElementAutomationPeer.FromElement(owningList)
                    ?? UIElementAutomationPeer.CreatePeerForElement(owningList);
                return peer is null ? null : ProviderFromPeer(peer);
            }
        }

        /// <summary>
        /// This peer answers only the SelectionItem pattern itself; every other pattern request
        /// goes to the base peer.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.SelectionItem ? this : base.GetPattern(patternInterface);

        public void AddToSelection() => SetSelected();
        /// <summary>
        /// A selected choice cannot be removed through automation: the call throws
        /// InvalidOperationException. A disabled item throws ElementNotEnabledException.
        /// </summary>
        public void RemoveFromSelection()
        {
            if (!Item.IsEnabled)
            {
                throw new ElementNotEnabledException();
            }
            if (Item.IsSelected)
            {
                throw new InvalidOperationException();
            }
            // Dispatcher.Invoke runs the write on the item's owning thread. SetCurrentValue keeps
            // any binding on IsSelected in place.
            Item.Dispatcher.Invoke(() => Item.SetCurrentValue(ListBoxItem.IsSelectedProperty, false));
        }
        public void Select() => SetSelected();

        internal void RaiseSelectionChanged(bool oldValue, bool newValue) =>
            RaisePropertyChangedEvent(
                SelectionItemPatternIdentifiers.IsSelectedProperty,
                oldValue,
                newValue);

        protected override string GetClassNameCore() => "RadioButton";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.RadioButton;
        protected override string GetNameCore()
        {
            var explicitName = base.GetNameCore();
            if (!string.IsNullOrWhiteSpace(explicitName))
            {
                return explicitName;
            }
            // Uses the same name fallback as the data-item peer in ExclusiveChoiceList, but reads
            // the container's Content.
            return Item.Content switch
            {
                string text => text,
                TextBlock textBlock => textBlock.Text,
                _ => string.Empty,
            };
        }

        private void SetSelected()
        {
            if (!Item.IsEnabled)
            {
                throw new ElementNotEnabledException();
            }
            // Select and AddToSelection both end here. Under the list's Single selection mode,
            // setting this item selected replaces the previous selection.
            Item.Dispatcher.Invoke(() => Item.SetCurrentValue(ListBoxItem.IsSelectedProperty, true));
        }
    }
}
