/*
 * Logger that discards every entry and reports an empty logs directory.
 */
namespace BraroFen.Services;

public sealed class NullAppLogger : IAppLogger
{
    public static NullAppLogger Instance { get; } = new();
    public string LogsDirectory => string.Empty;
    private NullAppLogger() { }
    /// <summary>
    /// Completes synchronously with a new "null-" id of 32 hex digits, so callers never wait.
    /// </summary>
    public ValueTask<string> WriteAsync(AppLogLevel level, string message, Exception? exception = null, IReadOnlyDictionary<string, string>? diagnostics = null, CancellationToken cancellationToken = default)
        => ValueTask.FromResult($"null-{Guid.NewGuid():N}");
}
