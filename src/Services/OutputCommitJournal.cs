namespace BraroFen.Services;

/// <summary>
/// Commits an operation's temporary outputs to their final paths as one unit. Until Complete is
/// called, disposing the journal undoes every commit: new outputs are deleted and files that a
/// commit replaced are put back.
/// </summary>
public sealed class OutputCommitJournal : IDisposable
{
    private readonly List<(string FinalPath, string? BackupPath)> commits = [];
    private bool completed;

    /// <summary>
    /// Moves a finished temporary file to its final path and returns the path it landed on. Without
    /// overwriteExisting an existing file is never touched: the name gets a " (n)" suffix instead.
    /// </summary>
    public string MoveToFinal(string temporaryPath, string finalPath, bool overwriteExisting = false)
    {
        ObjectDisposedException.ThrowIf(completed, this);
        string? backupPath = null;
        var fullPath = Path.GetFullPath(finalPath);
        if (overwriteExisting && File.Exists(fullPath))
        {
            backupPath = fullPath + $".{Guid.NewGuid():N}.backup";
            File.Move(fullPath, backupPath);
        }

        try
        {
            var committedPath = TemporaryOutputFile.MoveToFinal(
                temporaryPath,
                fullPath,
                overwriteExisting,
                autoRenameOnCollision: !overwriteExisting);
            commits.Add((committedPath, backupPath));
            return committedPath;
        }
        catch
        {
            if (backupPath is not null)
            {
                File.Move(backupPath, fullPath, overwrite: true);
            }

            throw;
        }
    }

    /// <summary>Keeps every committed output and drops the backups of the files they replaced.</summary>
    public void Complete()
    {
        completed = true;
        foreach (var (_, backupPath) in commits)
        {
            TemporaryOutputFile.DeleteQuietly(backupPath);
        }

        commits.Clear();
    }

    public void Dispose()
    {
        if (completed)
        {
            return;
        }

        completed = true;
        for (var index = commits.Count - 1; index >= 0; index--)
        {
            var (finalPath, backupPath) = commits[index];
            TemporaryOutputFile.DeleteQuietly(finalPath);
            if (backupPath is not null && File.Exists(backupPath))
            {
                try
                {
                    File.Move(backupPath, finalPath, overwrite: true);
                }
                catch (IOException)
                {
                    // The backup stays beside the output so the user's file is not lost.
                }
            }
        }

        commits.Clear();
    }
}
