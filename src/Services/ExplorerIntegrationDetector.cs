/*
 * Reports whether Windows Explorer offers this program in a context menu: it looks for shell verbs
 * under the per-user and machine-wide classes (for PDF files and for all files) whose command
 * starts the running executable. It only reads the registry; registering the verbs is the
 * installer's job.
 */
using System.Security;
using BraroFen.Models;
using Microsoft.Win32;

namespace BraroFen.Services;

public static class ExplorerIntegrationDetector
{
    private static readonly string[] ShellKeyPaths =
    [
        @"Software\Classes\SystemFileAssociations\.pdf\shell",
        @"Software\Classes\*\shell"
    ];

    public static ExplorerIntegrationStatus Detect(string? executablePath = null)
    {
        var executableName = Path.GetFileName(executablePath ?? Environment.ProcessPath);
        if (string.IsNullOrWhiteSpace(executableName))
        {
            return new ExplorerIntegrationStatus(false, "Settings.Explorer.Status.NotInstalled", []);
        }

        var detectedKeys = new List<string>();
        try
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                foreach (var shellKeyPath in ShellKeyPaths)
                {
                    using var shellKey = hive.OpenSubKey(shellKeyPath);
                    if (shellKey is null)
                    {
                        continue;
                    }

                    foreach (var verb in shellKey.GetSubKeyNames())
                    {
                        using var commandKey = shellKey.OpenSubKey(verb + @"\command");
                        if (commandKey?.GetValue(null) is string command
                            && command.Contains(executableName, StringComparison.OrdinalIgnoreCase))
                        {
                            detectedKeys.Add($@"{hive.Name}\{shellKeyPath}\{verb}");
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            return new ExplorerIntegrationStatus(false, "Settings.Explorer.Status.Unavailable", detectedKeys);
        }

        return detectedKeys.Count > 0
            ? new ExplorerIntegrationStatus(true, "Settings.Explorer.Status.Installed", detectedKeys)
            : new ExplorerIntegrationStatus(false, "Settings.Explorer.Status.NotInstalled", detectedKeys);
    }
}
