/*
 * Decides whether an import may go ahead and whether it may add paths already present. Blank
 * incoming paths are dropped first; if none remain, the import continues with duplicates
 * disallowed. If the settings turn confirmation off, it continues with duplicates allowed and no
 * check at all. Otherwise the paths are compared after normalization, and only a real duplicate
 * triggers a localized confirmation dialog whose answer picks between continuing with duplicates
 * and cancelling.
 */
namespace BraroFen.Services;

public sealed record DuplicateImportDecision(bool ShouldContinue, bool AllowDuplicates)
{
    /// <summary>
    /// Shared instance, so a cancel never carries a meaningful duplicates flag.
    /// </summary>
    public static DuplicateImportDecision Cancel { get; } = new(false, false);

    public static DuplicateImportDecision Continue(bool allowDuplicates)
    {
        return new DuplicateImportDecision(true, allowDuplicates);
    }
}

public sealed class DuplicateImportGuard
{
    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly ISettingsService settingsService;

    public DuplicateImportGuard(
        ILocalizationService localizationService,
        IDialogService dialogService,
        ISettingsService settingsService)
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService;
        this.settingsService = settingsService;
    }

    public async Task<DuplicateImportDecision> ConfirmIfNeededAsync(
        IEnumerable<string> incomingPaths,
        IEnumerable<string> currentPaths,
        CancellationToken cancellationToken = default)
    {
        var normalizedIncomingPaths = incomingPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
        if (normalizedIncomingPaths.Length == 0)
        {
            return DuplicateImportDecision.Continue(false);
        }

        // Skipping the prompt here lets duplicates through unchecked rather than filtering them
        // out.
        if (!ShouldConfirmDuplicates())
        {
            return DuplicateImportDecision.Continue(true);
        }

        if (!ContainsDuplicate(normalizedIncomingPaths, currentPaths))
        {
            return DuplicateImportDecision.Continue(false);
        }

        // Accepting the dialog allows duplicates; declining or dismissing it cancels the whole
        // import.
        var confirmed = await dialogService.ConfirmAsync(new ConfirmationRequest(
            localizationService.GetString("Import.Duplicate.Confirm.Title"),
            localizationService.GetString("Import.Duplicate.Confirm.Message"),
            localizationService.GetString("Import.Duplicate.Confirm.AddAgain"),
            localizationService.GetString("Common.Cancel")), cancellationToken);
        return confirmed
            ? DuplicateImportDecision.Continue(true)
            : DuplicateImportDecision.Cancel;
    }

    private bool ShouldConfirmDuplicates()
    {
        // With no settings service the guard still asks, so confirmation is on by default.
        return settingsService?.Current.ConfirmDuplicateImports ?? true;
    }

    private static bool ContainsDuplicate(
        IReadOnlyList<string> incomingPaths,
        IEnumerable<string> currentPaths)
    {
        // Paths are compared case-insensitively after normalization, so "C:\Docs\A.pdf" and
        // "c:\docs\a.pdf" match.
        var existingPaths = new HashSet<string>(
            currentPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizePath),
            StringComparer.OrdinalIgnoreCase);
        foreach (var incomingPath in incomingPaths)
        {
            // Each incoming path is added to the same set, so a repeat within the batch also
            // counts: incoming ["x.pdf", "X.PDF"] with nothing current returns true on the second
            // item.
            if (!existingPaths.Add(NormalizePath(incomingPath)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Relative paths resolve against the process's current directory, so "a.pdf" and its full form
    /// compare equal.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            || exception is NotSupportedException
            || exception is PathTooLongException)
        {
            // Paths that GetFullPath rejects are still compared, using only their trimmed text.
            return path.Trim();
        }
    }
}
