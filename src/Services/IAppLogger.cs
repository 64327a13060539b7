namespace BraroFen.Services;

public enum AppLogLevel
{
    Information,
    Warning,
    Error
}

/// <summary>Writes diagnostic entries; each write returns the id of the entry it wrote.</summary>
public interface IAppLogger
{
    string LogsDirectory { get; }

    ValueTask<string> WriteAsync(
        AppLogLevel level,
        string message,
        Exception? exception = null,
        IReadOnlyDictionary<string, string>? diagnostics = null,
        CancellationToken cancellationToken = default);
}
