using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;

namespace BraroFen.Controls;

/// <summary>
/// A small selectable icon button that already exposes an accessible name,
/// but must not expose its nested rasterized glyph as a second child item.
/// </summary>
public sealed class DecorativeToggleButton : ToggleButton
{
    public DecorativeToggleButton() =>
        SetResourceReference(StyleProperty, typeof(ToggleButton));

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new DecorativeToggleButtonAutomationPeer(this);

    private sealed class DecorativeToggleButtonAutomationPeer(ToggleButton owner) : ToggleButtonAutomationPeer(owner)
    {
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
        protected override List<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();
    }
}
