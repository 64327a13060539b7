using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace BraroFen.Controls;

/// <summary>
/// A presentational checkbox whose visible indicator supplements adjacent
/// label text. It is hidden from automation so the owning form presents one
/// named, stateful checkbox to assistive technology.
/// </summary>
public sealed class DecorativeCheckBox : CheckBox
{
    public DecorativeCheckBox() =>
        SetResourceReference(StyleProperty, typeof(CheckBox));

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new DecorativeCheckBoxAutomationPeer(this);

    private sealed class DecorativeCheckBoxAutomationPeer(CheckBox owner) : CheckBoxAutomationPeer(owner)
    {
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
    }
}
