/*
 * Builds a plain-text diagnostic summary: app version, OS, architecture, runtime, and the caller's
 * feature area and recent error type. It also opens the logs folder through the folder launcher.
 * Free-text fields pass through DiagnosticRedactor with the caller's privacy choice, and the real
 * logs path appears only when the request allows private paths.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BraroFen.Services;

public sealed class LocalDiagnosticService : IDiagnosticService
{
    private readonly IAppLogger logger;
    private readonly IOutputFolderLauncher outputFolderLauncher;
    private readonly Assembly metadataAssembly;
    public LocalDiagnosticService(IAppLogger? logger = null, IOutputFolderLauncher? outputFolderLauncher = null, Assembly? metadataAssembly = null)
    {
        this.logger = logger ?? new FileAppLogger();
        this.outputFolderLauncher = outputFolderLauncher ?? new ShellOutputFolderLauncher();
        this.metadataAssembly = metadataAssembly ?? typeof(LocalDiagnosticService).Assembly;
    }
    public string LogsDirectory => logger.LogsDirectory;
    public string BuildSummary(Models.DiagnosticSummaryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This one flag controls both the redactor calls and whether the real logs path is shown.
        bool includePrivatePaths = request.IncludePrivatePaths;
        List<string> lines =
        [
            "BraroFen diagnostic summary",
            $"Generated: {DateTimeOffset.Now:O}",
            "App version: " + GetVersion(),
            "OS: " + DiagnosticRedactor.Redact(RuntimeInformation.OSDescription, includePrivatePaths),
            $"Architecture: {RuntimeInformation.ProcessArchitecture}",
            $".NET runtime: {Environment.Version}",
            "Feature area: " + DiagnosticRedactor.Redact(request.FeatureArea, includePrivatePaths),
            "Recent error type: " + DiagnosticRedactor.Redact(request.RecentErrorType, includePrivatePaths),
            "Logs folder: " + (includePrivatePaths ? LogsDirectory : "[redacted-path]"),
            "Privacy: user-initiated summary only; PDF contents, passwords, OCR text, and file contents are not included.",
        ];
        // One field per line, joined with the platform newline.
        return string.Join(Environment.NewLine, lines);
    }
    public bool OpenLogsFolder()
    {
        // The folder is created first so the launcher has an existing directory to open; the
        // launcher's result is returned unchanged.
        Directory.CreateDirectory(LogsDirectory);
        return outputFolderLauncher.OpenFolder(LogsDirectory);
    }
    /// <summary>
    /// Tries the informational version, then the file's product version, then the assembly version,
    /// and only then "unknown".
    /// </summary>
    private string GetVersion() => metadataAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? FileVersionInfo.GetVersionInfo(metadataAssembly.Location).ProductVersion
        ?? metadataAssembly.GetName().Version?.ToString()
        ?? "unknown";
}
