namespace BraroFen.Launching;

/// <summary>One file named on the program's command line.</summary>
public sealed record LaunchFile(string Path);

/// <summary>What the program was started with: the files to import on the dashboard.</summary>
public sealed record LaunchRequest(IReadOnlyList<LaunchFile> Files)
{
    /// <summary>True when the launch brings files, which a running instance can take over.</summary>
    public bool HasInitialContent => this.Files.Count > 0;
}
