using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace BraroFen.Controls;

/// <summary>
/// A presentational text element that remains in the visual tree but is
/// hidden from UI Automation. Use for headings that restate the associated
/// control's accessible name.
/// </summary>
public sealed class DecorativeTextBlock : TextBlock
{
    public DecorativeTextBlock() =>
        SetResourceReference(StyleProperty, typeof(TextBlock));

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new DecorativeTextBlockAutomationPeer(this);

    /// <summary>
    /// Removing the control identity also removes the framework peer's
    /// content-element identity, so neither peer type reaches the automation
    /// client. The visual element, layout, and rendering remain unchanged.
    /// </summary>
    private sealed class DecorativeTextBlockAutomationPeer(TextBlock owner) : TextBlockAutomationPeer(owner)
    {
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
    }
}
