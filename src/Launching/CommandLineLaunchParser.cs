namespace BraroFen.Launching;

/// <summary>
/// Reads the program's command line: every argument that is not a switch (-x, --x) names a file
/// to open on the dashboard, resolved to a full path.
/// </summary>
public static class CommandLineLaunchParser
{
    public static LaunchRequest Parse(string[]? arguments)
    {
        var files = (arguments ?? [])
            .Select(argument => argument.Trim().Trim('"'))
            .Where(argument => argument.Length > 0 && !argument.StartsWith('-'))
            .Select(argument => new LaunchFile(Path.GetFullPath(argument)))
            .ToArray();
        return new LaunchRequest(files);
    }
}
