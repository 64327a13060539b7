/*
 * Runs an update directly when on the captured dispatcher's thread or when no live dispatcher was
 * captured. Otherwise it queues at most one callback at DataBind priority, and calls made while
 * that callback is pending are dropped, not queued. The pending flag is cleared inside the
 * callback before the update runs, so a call made during the update schedules a new callback.
 */
using System.Threading;
using System.Windows.Threading;

namespace BraroFen.ViewModels;

/// <summary>
/// Coalesces high-frequency updates into one pending UI-dispatcher callback.
/// </summary>
internal sealed class UiDispatcherGate
{
    private readonly Dispatcher? dispatcher;
    private int updatePending;

    /// <summary>
    /// This captures the dispatcher of the constructing thread, so the gate should be created on
    /// the UI thread.
    /// </summary>
    public UiDispatcherGate()
        : this(Dispatcher.CurrentDispatcher)
    {
    }

    public UiDispatcherGate(Dispatcher dispatcher)
    {
        // A dispatcher already shutting down is discarded, so every later update runs inline on
        // the calling thread.
        this.dispatcher = dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished
            ? dispatcher
            : null;
    }

    public bool CheckAccess() => dispatcher?.CheckAccess() ?? true;

    public void RunOrSchedule(Action update)
    {
        ArgumentNullException.ThrowIfNull(update);

        // Without a usable dispatcher, or on its own thread, the update runs directly.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            update();
            return;
        }

        // Work queued on a dispatcher that is shutting down would never run, so the update is
        // dropped.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        // Exchange returns the old value; 1 means a callback is already queued, and this call's
        // update is discarded.
        if (Interlocked.Exchange(ref updatePending, 1) != 0)
        {
            return;
        }

        try
        {
            dispatcher.BeginInvoke(
                DispatcherPriority.DataBind,
                new Action(() =>
                {
                    // The flag is reset before the update runs, so an update requested while this
                    // one runs gets its own callback.
                    Interlocked.Exchange(ref updatePending, 0);
                    update();
                }));
        }
        catch (InvalidOperationException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            // Clearing the flag keeps the gate from staying marked pending after BeginInvoke
            // failed during shutdown.
            Interlocked.Exchange(ref updatePending, 0);
        }
    }
}
