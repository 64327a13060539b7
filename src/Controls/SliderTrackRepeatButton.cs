using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;

namespace BraroFen.Controls;

/// <summary>
/// The visual filled/empty regions of a slider. The parent slider remains
/// the sole automation element for the value control.
/// </summary>
public sealed class SliderTrackRepeatButton : RepeatButton
{
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new SliderTrackRepeatButtonAutomationPeer(this);

    private sealed class SliderTrackRepeatButtonAutomationPeer(SliderTrackRepeatButton owner) : ButtonBaseAutomationPeer(owner)
    {
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
    }
}
