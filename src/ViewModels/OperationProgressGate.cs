/*
 * Runs progress updates under a lock until Stop is called, and drops every update after that; an
 * update already running finishes before Stop returns.
 */
namespace BraroFen.ViewModels;

internal sealed class OperationProgressGate
{
    private readonly object syncRoot = new();
    private bool acceptsUpdates = true;

    public void Apply(Action update)
    {
        lock (syncRoot)
        {
            if (acceptsUpdates)
            {
                update();
            }
        }
    }

    public void Stop()
    {
        lock (syncRoot)
        {
            acceptsUpdates = false;
        }
    }
}
