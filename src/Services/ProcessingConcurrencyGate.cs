/*
 * Caps how many processing operations run at once with a semaphore sized to the given maximum.
 * EnterAsync waits for a free slot and returns a lease, and disposing that lease frees the slot
 * again.
 */
namespace BraroFen.Services;

public sealed class ProcessingConcurrencyGate : IProcessingConcurrencyGate, IDisposable
{
    private readonly SemaphoreSlim semaphore;

    public ProcessingConcurrencyGate(int maximumConcurrency)
    {
        // Zero or a negative value is rejected, because a semaphore with no slots would block
        // every caller.
        if (maximumConcurrency < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumConcurrency), "Maximum concurrency must be at least one.");
        }

        MaximumConcurrency = maximumConcurrency;
        semaphore = new SemaphoreSlim(maximumConcurrency, maximumConcurrency);
    }

    public int MaximumConcurrency { get; }

    public async ValueTask<IDisposable> EnterAsync(CancellationToken cancellationToken = default)
    {
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Lease(semaphore);
    }

    public void Dispose()
    {
        semaphore.Dispose();
    }

    private sealed class Lease : IDisposable
    {
        private SemaphoreSlim? semaphore;

        public Lease(SemaphoreSlim semaphore)
        {
            this.semaphore = semaphore;
        }

        public void Dispose()
        {
            // The exchange clears the field before releasing, so disposing a lease twice releases
            // its slot only once.
            Interlocked.Exchange(ref semaphore, null)?.Release();
        }
    }
}
