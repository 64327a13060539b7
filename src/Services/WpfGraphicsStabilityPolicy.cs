/*
 * Switches WPF rendering for the whole process to software-only, bypassing hardware acceleration.
 */
using System.Windows.Interop;
using System.Windows.Media;

namespace BraroFen.Services;

internal static class WpfGraphicsStabilityPolicy
{
    public static void Apply()
    {
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }
}
