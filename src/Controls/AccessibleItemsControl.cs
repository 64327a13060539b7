using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace BraroFen.Controls;

/// <summary>
/// A non-selection list whose generated item containers are hidden from
/// UI Automation, so only the item content itself is exposed.
/// </summary>
public sealed class AccessibleItemsControl : ItemsControl
{
    public AccessibleItemsControl() =>
        SetResourceReference(StyleProperty, typeof(ItemsControl));

    protected override bool IsItemItsOwnContainerOverride(object item) =>
        item is AccessibleItemsControlItem;

    protected override DependencyObject GetContainerForItemOverride() =>
        new AccessibleItemsControlItem();

    private sealed class AccessibleItemsControlItem : ContentPresenter
    {
        protected override AutomationPeer OnCreateAutomationPeer() =>
            new AccessibleItemsControlItemAutomationPeer(this);
    }

    /// <summary>
    /// Keeps the item container out of both the control and content views.
    /// </summary>
    private sealed class AccessibleItemsControlItemAutomationPeer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;
    }
}
