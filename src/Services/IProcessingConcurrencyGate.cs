/*
 * Entering yields a nullable disposable handle through a cancellable ValueTask.
 */
namespace BraroFen.Services;

public interface IProcessingConcurrencyGate
{
    ValueTask<IDisposable?> EnterAsync(CancellationToken cancellationToken = default);
}
