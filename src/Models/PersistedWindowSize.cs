/*
 * Holds a window's width and height as settable properties for persistence.
 */
namespace BraroFen.Models;

public sealed class PersistedWindowSize
{
    public double Width { get; set; }

    public double Height { get; set; }
}
