/*
 * Opens an existing file through the shell, returning false for blank or missing paths.
 */
using System.IO;

namespace BraroFen.Services;

internal static class ShellFileLauncher
{
    public static bool OpenFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return false;

        return SafeProcessLauncher.TryOpenShell(filePath);
    }
}
