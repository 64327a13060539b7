/*
 * Builds process start settings for two kinds of launch: opening a document or URL through its
 * shell association, or running a tool hidden with output and error redirected. TryOpenShell uses
 * the shell settings and reports failure as false.
 */
using System.Diagnostics;

namespace BraroFen.Services;

public static class SafeProcessLauncher
{
    public static ProcessStartInfo CreateShellOpenStartInfo(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        // Keep shell association behavior for documents/URLs, but pass the resolved
        // target as one executable-or-document argument instead of arbitrary command
        // text that could be split or attacked through cmd.exe /c.
        return new ProcessStartInfo
        {
            FileName = target,
            UseShellExecute = true,
            ErrorDialog = false,
        };
    }

    public static ProcessStartInfo CreateHiddenToolStartInfo(
        string executablePath,
        IEnumerable<string>? arguments = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        ProcessStartInfo startInfo = new()
        {
            FileName = executablePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        // A null sequence is treated as empty, and each entry stays one argument even if it
        // contains spaces.
        foreach (string argument in arguments ?? [])
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    public static bool TryOpenShell(string target)
    {
        try
        {
            using Process? process = Process.Start(CreateShellOpenStartInfo(target));
            // A null result means no new process started, which also counts as failure.
            return process is not null;
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or ArgumentException)
        {
            // A blank target also ends here through ArgumentException; unlisted exception types
            // still propagate.
            return false;
        }
    }
}
