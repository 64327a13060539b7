using System.Globalization;
using System.Text;

namespace BraroFen.Services;

/// <summary>
/// Writes log entries to one file a day under the logs folder. Every entry gets a new id, which
/// WriteAsync returns so that error dialogs can name it. Messages, diagnostic values and exception
/// text pass through DiagnosticRedactor before they reach the disk.
/// </summary>
public sealed class FileAppLogger(string? logsDirectory = null) : IAppLogger
{
    private readonly SemaphoreSlim writeLock = new(1, 1);

    public string LogsDirectory { get; } = string.IsNullOrWhiteSpace(logsDirectory) ? AppStoragePaths.LogsFolder : logsDirectory;

    public async ValueTask<string> WriteAsync(
        AppLogLevel level,
        string message,
        Exception? exception = null,
        IReadOnlyDictionary<string, string>? diagnostics = null,
        CancellationToken cancellationToken = default)
    {
        var id = Guid.NewGuid().ToString("N");
        var timestamp = DateTimeOffset.Now;
        var entry = new StringBuilder()
            .Append(timestamp.ToString("O", CultureInfo.InvariantCulture))
            .Append(" [").Append(level).Append("] ").Append(id).Append(' ')
            .Append(DiagnosticRedactor.Redact(message));
        foreach (var (key, value) in diagnostics ?? new Dictionary<string, string>())
        {
            entry.Append(" | ").Append(key).Append('=').Append(DiagnosticRedactor.RedactDiagnosticValue(key, value));
        }

        if (exception is not null)
        {
            entry.Append(" | ").Append(exception.GetType().FullName).Append(": ").Append(DiagnosticRedactor.Redact(exception.ToString()));
        }

        entry.AppendLine();
        await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(LogsDirectory);
            var path = Path.Combine(LogsDirectory, $"brarofen-{timestamp:yyyyMMdd}.log");
            await File.AppendAllTextAsync(path, entry.ToString(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }

        return id;
    }
}
