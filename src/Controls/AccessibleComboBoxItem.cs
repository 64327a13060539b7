/*
 * Gives combo box items a custom UI Automation peer that exposes the SelectionItem and Invoke
 * patterns, so automation clients and screen readers can select or pick an item. Each peer action
 * first throws ElementNotEnabledException if the item is disabled, then runs the change on the
 * item's dispatcher thread. Selection is written with SetCurrentValue, so any binding on
 * IsSelected stays in place. Invoke also closes the owning combo box's drop-down after selecting.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace BraroFen.Controls;

public sealed class AccessibleComboBoxItem : ComboBoxItem
{
    public AccessibleComboBoxItem()
    {
        // Implicit styles are keyed by exact type, so without this reference a ComboBoxItem style
        // in resources would not apply to this subclass.
        SetResourceReference(StyleProperty, typeof(ComboBoxItem));
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new AccessibleComboBoxItemAutomationPeer(this);

    private sealed class AccessibleComboBoxItemAutomationPeer : FrameworkElementAutomationPeer, ISelectionItemProvider, IInvokeProvider
    {
        public AccessibleComboBoxItemAutomationPeer(AccessibleComboBoxItem owner) : base(owner)
        {
        }

        private AccessibleComboBoxItem Item => (AccessibleComboBoxItem)Owner;

        public bool IsSelected => Item.IsSelected;

        public IRawElementProviderSimple? SelectionContainer
        {
            get
            {
                // Null when the item is not a container generated by a ComboBox, in which case no
                // selection container is reported.
                ComboBox? owningComboBox = ItemsControl.ItemsControlFromItemContainer(Item) as ComboBox;
                if (owningComboBox is null) {
                    return null;
                }

                // Reuses the combo box's existing peer and only creates one if none exists yet.
                AutomationPeer? comboBoxPeer =
                    UIElementAutomationPeer.FromElement(owningComboBox) ??
                    UIElementAutomationPeer.CreatePeerForElement(owningComboBox);
                return comboBoxPeer is null ? null : ProviderFromPeer(comboBoxPeer);
            }
        }

        public override object? GetPattern(PatternInterface patternInterface)
        {
            // Both patterns are served by this peer itself, and any other pattern falls back to
            // the base peer.
            if (patternInterface == PatternInterface.SelectionItem || patternInterface == PatternInterface.Invoke) {
                return this;
            }

            return base.GetPattern(patternInterface);
        }

        public void AddToSelection() => SetSelected(true);
        /// <summary>
        /// Clears this item only and leaves the other items unchanged.
        /// </summary>
        public void RemoveFromSelection() => SetSelected(false);
        public void Select() => SetSelected(true);

        public void Invoke()
        {
            // The enabled check comes before any change, so a disabled item is never selected or
            // closed.
            EnsureEnabled();
            RunOnOwnerDispatcher(() => {
                Item.SetCurrentValue(ListBoxItem.IsSelectedProperty, true);

                ComboBox? owningComboBox = ItemsControl.ItemsControlFromItemContainer(Item) as ComboBox;
                owningComboBox?.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
            });
        }

        /// <summary>
        /// Reports the standard ComboBoxItem class name rather than the subclass name.
        /// </summary>
        protected override string GetClassNameCore() => nameof(ComboBoxItem);

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ListItem;

        private void SetSelected(bool selected)
        {
            EnsureEnabled();
            RunOnOwnerDispatcher(() => Item.SetCurrentValue(ListBoxItem.IsSelectedProperty, selected));
        }

        private void EnsureEnabled()
        {
            if (!Item.IsEnabled) {
                throw new ElementNotEnabledException();
            }
        }

        /// <summary>
        /// Runs synchronously in both cases: Dispatcher.Invoke blocks the automation thread until
        /// the action finishes on the UI thread.
        /// </summary>
        private void RunOnOwnerDispatcher(Action action)
        {
            if (Item.Dispatcher.CheckAccess()) {
                action();
                return;
            }

            Item.Dispatcher.Invoke(action);
        }
    }
}
