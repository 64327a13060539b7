/*
 * Turns a file size into at most five labelled target sizes for a size-reduction choice, and
 * provides the shared base for tool pages: localized texts computed on each read, and a result
 * panel filled from a list of output paths. TargetSizeOptionsFactory.Create estimates a floor and
 * ceiling, seeds them, adds common upload limits that fit, then fills gaps on a log scale, with
 * every addition passing a 6 percent near-duplicate check. ToolPageViewModel stores no localized
 * strings, so RefreshLocalization must raise change notifications for them after a language
 * switch. ShowWorkflowResult and ClearWorkflowResultPresentation write every field of a
 * WorkflowResultPresentation, the page's own or one passed in, and build its open, reveal and
 * share commands from the paths.
 */
using System.IO;
using System.Linq;
using System.Windows.Input;
using BraroFen.Services;
using CommunityToolkit.Mvvm.Input;

namespace BraroFen.ViewModels.Pages;

internal static class TargetSizeOptionsFactory
{
    /// <summary>
    /// Builds up to five descending, de-duplicated, labelled target sizes between an
    /// estimated floor and ceiling of the achievable size. Common upload limits inside
    /// that range are preferred; remaining slots are filled with log-spaced sizes.
    /// </summary>
    public static IReadOnlyList<TOption> Create<TOption>(
        long totalBytes,
        bool preserveTextWhenPossible,
        bool removeMetadata,
        Func<string, long, TOption> createOption,
        int totalPages = 0,
        long? analyzedMinimumBytes = null,
        long? analyzedMaximumBytes = null)
    {
        // Files under 1 MiB get an empty list.
        if (totalBytes < MinimumEligibleBytes)
        {
            return [];
        }

        // Removing metadata is assumed to save 2 percent; the factor only lowers the estimated
        // floor, not the ceiling.
        double metadataRemovalFactor = removeMetadata ? 0.98 : 1.0;

        // With no page count the average is taken as 360 KB a page, which lands in the middle tier
        // of both lookups below.
        double averageFileBytesPerPage =
            totalPages > 0 ? (double)totalBytes / totalPages : 360.0 * 1024;

        // The floor fraction falls as pages get heavier and is higher when text is to be
        // preserved. Example: 20 MB over 40 pages is 512 KB a page, so the middle tier gives 0.27
        // with text kept and 0.21 without.
        double estimatedScannedFloorFraction =
            averageFileBytesPerPage >= 900.0 * 1024
                ? preserveTextWhenPossible ? 0.20 : 0.15
                : averageFileBytesPerPage >= 260.0 * 1024
                    ? preserveTextWhenPossible ? 0.27 : 0.21
                    : preserveTextWhenPossible ? 0.40 : 0.33;

        // A positive analysed minimum replaces the estimate, clamped to 1..totalBytes-1 so it
        // stays below the source size; null, zero or negative values use the estimate, ceil(20 MB
        // × 0.27) ≈ 5.4 MB in the example.
        long estimatedFloorBytes = analyzedMinimumBytes is > 0
            ? Math.Clamp(analyzedMinimumBytes.Value, 1, totalBytes - 1)
            : (long)Math.Ceiling(
                totalBytes * estimatedScannedFloorFraction * metadataRemovalFactor);
        // An analysed maximum is clamped to at least the floor, so the range is not inverted, and
        // below totalBytes; otherwise the ceiling is 72, 84 or 95 percent of the source by page
        // weight, 16.8 MB in the example.
        long estimatedCeilingBytes = analyzedMaximumBytes is > 0
            ? Math.Clamp(analyzedMaximumBytes.Value, estimatedFloorBytes, totalBytes - 1)
            : (long)Math.Floor(
                totalBytes * (averageFileBytesPerPage switch
                {
                    >= 900.0 * 1024 => 0.72,
                    >= 260.0 * 1024 => 0.84,
                    _ => 0.95,
                }));
        var selected = new List<(string Label, long Bytes, int Priority)>();
        // The ceiling goes in first, so if the floor lies within the near-duplicate threshold of
        // it the floor is the one dropped. Priority -2 marks these bounds, 1 the common limits and
        // 0 the log-spaced fills.
        AddIfDistinct(selected, (
            FormatFileSize(estimatedCeilingBytes), estimatedCeilingBytes, -2));
        AddIfDistinct(selected, (
            FormatFileSize(estimatedFloorBytes), estimatedFloorBytes, -2));
        // Only fixed upload limits inside the estimated range survive; in the 20 MB example just
        // 10 MB does, since 5 MB is below the 5.4 MB floor.
        var availableCommonLimits = CreateCommonUploadLimitCandidates(totalBytes)
            .Where(candidate =>
                candidate.Bytes >= estimatedFloorBytes &&
                candidate.Bytes <= estimatedCeilingBytes)
            .OrderByDescending(candidate => candidate.Bytes)
            .ToArray();
        // With more than three fitting limits only the largest, middle and smallest are tried:
        // 100, 50, 25, 10 and 5 MB give 100, 25 and 5 MB.
        foreach (var anchor in availableCommonLimits.Length <= 3
            ? availableCommonLimits
            : [
                availableCommonLimits[0],
                availableCommonLimits[availableCommonLimits.Length / 2],
                availableCommonLimits[^1]])
        {
            AddIfDistinct(selected, anchor);
        }

        // Fill the remaining slots with sizes spaced evenly on a log scale between ceiling and floor.
        for (int anchorIndex = 1; selected.Count < 5 && anchorIndex <= 4; anchorIndex++)
        {
            // t steps through 0.2, 0.4, 0.6 and 0.8, and exp of the weighted log sum equals
            // ceiling^(1-t) × floor^t, so successive fills shrink by a constant ratio; Math.Max(1,
            // …) keeps the logarithm defined. A rejected near-duplicate still uses up a step.
            double t = anchorIndex / 5.0;
            long bytes = (long)Math.Round(Math.Exp(
                Math.Log(Math.Max(1, estimatedCeilingBytes)) * (1.0 - t) +
                Math.Log(Math.Max(1, estimatedFloorBytes)) * t));
            AddIfDistinct(selected, (FormatFileSize(bytes), bytes, 0));
        }

        // Anything not at least 64 KiB below the source is dropped, which can remove a clamped
        // analysed ceiling, so fewer than five options may come back, largest first.
        return selected
            .Where(candidate =>
                candidate.Bytes > 0 &&
                candidate.Bytes < totalBytes &&
                totalBytes - candidate.Bytes >= MinimumUsefulShrinkBytes)
            .OrderByDescending(candidate => candidate.Bytes)
            .Take(5)
            .Select(candidate => createOption(candidate.Label, candidate.Bytes))
            .ToArray();
    }

    private const long MinimumEligibleBytes = 1 * 1024 * 1024;
    /// <summary>
    /// A target must shrink the file by at least this much; it is also the smallest near-duplicate
    /// gap.
    /// </summary>
    private const long MinimumUsefulShrinkBytes = 64 * 1024;
    private const long Megabyte = 1 * 1024 * 1024;

    /// <summary>
    /// A candidate is added only when no kept size is near it, so insertion order decides which of
    /// two close sizes survives.
    /// </summary>
    private static void AddIfDistinct(
        ICollection<(string Label, long Bytes, int Priority)> selected,
        (string Label, long Bytes, int Priority) candidate)
    {
        if (!selected.Any(existing =>
            AreNearDuplicates(existing.Bytes, candidate.Bytes)))
        {
            selected.Add(candidate);
        }
    }

    /// <summary>
    /// Only limits strictly below the source size are offered.
    /// </summary>
    private static IEnumerable<(string Label, long Bytes, int Priority)>
        CreateCommonUploadLimitCandidates(long totalBytes)
            => new long[] { 5, 10, 25, 50, 100 }
                .Select(megabytes => ($"{megabytes} MB", megabytes * Megabyte, 1))
                .Where(candidate => candidate.Item2 < totalBytes);

    /// <summary>
    /// Sizes clash when they differ by no more than the larger of 64 KiB and 6 percent of the
    /// bigger one: 10 MB and 10.5 MB differ by 0.5 MB against a 0.63 MB threshold.
    /// </summary>
    private static bool AreNearDuplicates(long firstBytes, long secondBytes)
    {
        long threshold = Math.Max(
            MinimumUsefulShrinkBytes,
            (long)Math.Round(Math.Max(firstBytes, secondBytes) * 0.06));
        return Math.Abs(firstBytes - secondBytes) <= threshold;
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal in the current culture: 1536 bytes gives 1.5
    /// KB and exactly 10 MiB gives 10 MB, since the "0.#" format drops a trailing zero.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double kilobytes = bytes / 1024.0;
        if (kilobytes < 1024.0)
        {
            return $"{kilobytes:0.#} KB";
        }

        double megabytes = kilobytes / 1024.0;
        return $"{megabytes:0.#} MB";
    }
}

/// <summary>
/// Derived pages supply resource keys; all visible text is looked up on every read, so a language
/// change needs only notifications.
/// </summary>
public abstract class ToolPageViewModel : BaseViewModel
{
    /// <summary>
    /// Caps the file rows shown in a result panel; OutputCount still reports every distinct path.
    /// </summary>
    private const int MaximumDisplayedResultItems = 25;

    private readonly ILocalizationService localizationService;
    private readonly string titleKey;
    private readonly string? titleFallbackKey;
    private readonly string descriptionKey;
    private readonly string emptyStateTitleKey;
    private readonly string emptyStateDescriptionKey;
    private readonly object[] emptyStateTitleArgs;
    private readonly object[] emptyStateDescriptionArgs;
    private readonly IFileShareService fileShareService;
    private readonly IOutputFolderLauncher outputFolderLauncher;

    /// <summary>
    /// Omitted share and folder services fall back to the shared share service and a shell
    /// launcher.
    /// </summary>
    protected ToolPageViewModel(
        ILocalizationService localizationService,
        string titleKey,
        string descriptionKey,
        string emptyStateTitleKey,
        string emptyStateDescriptionKey,
        IEnumerable<string> placeholderActionKeys,
        object[]? emptyStateTitleArgs = null,
        object[]? emptyStateDescriptionArgs = null,
        IFileShareService? fileShareService = null,
        IOutputFolderLauncher? outputFolderLauncher = null,
        string? titleFallbackKey = null)
    {
        this.localizationService = localizationService;
        this.titleKey = titleKey;
        this.titleFallbackKey = titleFallbackKey;
        this.descriptionKey = descriptionKey;
        this.emptyStateTitleKey = emptyStateTitleKey;
        this.emptyStateDescriptionKey = emptyStateDescriptionKey;
        // Null argument arrays become empty so the empty-state getters take the plain GetString
        // path instead of Format.
        this.emptyStateTitleArgs = emptyStateTitleArgs ?? [];
        this.emptyStateDescriptionArgs = emptyStateDescriptionArgs ?? [];
        this.fileShareService = fileShareService ?? WindowsFileShareService.Shared;
        this.outputFolderLauncher = outputFolderLauncher ?? new ShellOutputFolderLauncher();
        // Built once; their text is refreshed in RefreshLocalization, not rebuilt.
        PlaceholderActions = placeholderActionKeys
            .Select(key => new PlaceholderActionViewModel(key, localizationService))
            .ToArray();
        WorkflowResult = new WorkflowResultPresentation();
    }

    /// <summary>
    /// Uses titleFallbackKey only when the primary lookup is null, empty or whitespace and a
    /// fallback key was given.
    /// </summary>
    public string Title
    {
        get
        {
            var title = localizationService.GetString(titleKey);
            return string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(titleFallbackKey)
                ? localizationService.GetString(titleFallbackKey)
                : title;
        }
    }

    public string Description => localizationService.GetString(descriptionKey);

    public string EmptyStateTitle => emptyStateTitleArgs.Length > 0
        ? localizationService.Format(emptyStateTitleKey, emptyStateTitleArgs)
        : localizationService.GetString(emptyStateTitleKey);

    public string EmptyStateDescription => emptyStateDescriptionArgs.Length > 0
        ? localizationService.Format(emptyStateDescriptionKey, emptyStateDescriptionArgs)
        : localizationService.GetString(emptyStateDescriptionKey);

    public string MoreStepsBelowText =>
        localizationService.GetString("Tool.MoreStepsBelow");

    public string OutputFolderRequiredHint =>
        localizationService.GetString("Workflow.OutputFolder.RequiredHint");

    public string OutputFolderResolvedHint =>
        localizationService.GetString("Workflow.OutputFolder.ResolvedHint");

    /// <summary>
    /// Each eyebrow formats the page title with its step number and step total.
    /// </summary>
    public string Step2Of2Eyebrow =>
        localizationService.Format("Tool.StepEyebrow", Title, 2, 2);

    public string Step2Of3Eyebrow =>
        localizationService.Format("Tool.StepEyebrow", Title, 2, 3);

    public string Step3Of3Eyebrow =>
        localizationService.Format("Tool.StepEyebrow", Title, 3, 3);

    public string Step2Of4Eyebrow =>
        localizationService.Format("Tool.StepEyebrow", Title, 2, 4);

    public string Step3Of4Eyebrow =>
        localizationService.Format("Tool.StepEyebrow", Title, 3, 4);

    public string Step4Of4Eyebrow =>
        localizationService.Format("Tool.StepEyebrow", Title, 4, 4);

    public string SaveStepEyebrow =>
        localizationService.Format("Tool.SaveStepEyebrow", Title);

    public string OpenResultText => localizationService.GetString("Common.Open");

    public string OpenResultFolderText => localizationService.GetString("Queue.Action.OpenOutputFolder");

    public string RunAgainText => localizationService.GetString("Common.RunAgain");

    public string NewOperationText => localizationService.GetString("Common.NewOperation");

    public string ShareText => localizationService.GetString("Common.Share");

    public WorkflowResultPresentation WorkflowResult { get; }

    public bool HasWorkflowResult => WorkflowResult.State != WorkflowPresentationState.Idle;

    public IReadOnlyList<PlaceholderActionViewModel> PlaceholderActions { get; }

    /// <summary>
    /// These getters store nothing, so after a language switch each must be announced here; a new
    /// localized property needs adding to this list, or to an override that calls base, or the view
    /// keeps the old text.
    /// </summary>
    public virtual void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateDescription));
        OnPropertyChanged(nameof(MoreStepsBelowText));
        OnPropertyChanged(nameof(OutputFolderRequiredHint));
        OnPropertyChanged(nameof(OutputFolderResolvedHint));
        OnPropertyChanged(nameof(Step2Of2Eyebrow));
        OnPropertyChanged(nameof(Step2Of3Eyebrow));
        OnPropertyChanged(nameof(Step3Of3Eyebrow));
        OnPropertyChanged(nameof(Step2Of4Eyebrow));
        OnPropertyChanged(nameof(Step3Of4Eyebrow));
        OnPropertyChanged(nameof(Step4Of4Eyebrow));
        OnPropertyChanged(nameof(SaveStepEyebrow));
        OnPropertyChanged(nameof(OpenResultText));
        OnPropertyChanged(nameof(OpenResultFolderText));
        OnPropertyChanged(nameof(RunAgainText));
        OnPropertyChanged(nameof(NewOperationText));
        OnPropertyChanged(nameof(ShareText));
        foreach (var action in PlaceholderActions)
        {
            action.RefreshLocalization();
        }
    }

    /// <summary>
    /// Pass another presentation to reset a secondary panel; only the page's own WorkflowResult
    /// raises HasWorkflowResult.
    /// </summary>
    protected void ClearWorkflowResultPresentation(
        WorkflowResultPresentation? presentation = null)
    {
        var target = presentation ?? WorkflowResult;
        target.State = WorkflowPresentationState.Idle;
        target.Summary = string.Empty;
        target.OutputFolder = string.Empty;
        target.SizeSummary = string.Empty;
        target.OutputCount = 0;
        target.OpenResultCommand = null;
        target.OpenOutputFolderCommand = null;
        target.ShareResultCommand = null;
        target.RunAgainCommand = null;
        target.ResetCommand = null;
        target.Items.Clear();
        target.RefreshItemsState();
        OnWorkflowResultPresentationChanged(target);
    }

    protected void ShowSuccessfulWorkflowResult(
        string summary,
        IEnumerable<string?> outputPaths,
        string? sizeSummary = null,
        WorkflowResultPresentation? presentation = null,
        ICommand? primaryCommand = null,
        ICommand? secondaryCommand = null) =>
        ShowWorkflowResult(
            WorkflowPresentationState.Success,
            summary,
            outputPaths,
            sizeSummary,
            presentation,
            primaryCommand,
            secondaryCommand);

    protected void ShowWorkflowResult(
        WorkflowPresentationState state,
        string summary,
        IEnumerable<string?>? outputPaths = null,
        string? sizeSummary = null,
        WorkflowResultPresentation? presentation = null,
        ICommand? primaryCommand = null,
        ICommand? secondaryCommand = null)
    {
        // Blank paths are dropped and paths differing only by letter case are merged, so
        // OutputCount and the single-file checks below see distinct outputs.
        var target = presentation ?? WorkflowResult;
        var paths = (outputPaths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The folder is the directory of the first path that has one; for C:\out\a.pdf and
        // D:\b.pdf it is C:\out, and if every path is a bare file name it is empty and no folder
        // command is made.
        var outputFolder = paths
            .Select(Path.GetDirectoryName)
            .FirstOrDefault(folder => !string.IsNullOrWhiteSpace(folder)) ?? string.Empty;
        target.State = state;
        target.Summary = summary;
        target.OutputFolder = outputFolder;
        target.SizeSummary = sizeSummary ?? string.Empty;
        target.OutputCount = paths.Length;
        target.Items.Clear();
        // Only the first 25 paths get rows, each with its file name and a shortened full path.
        foreach (var path in paths.Take(MaximumDisplayedResultItems))
        {
            target.Items.Add(new WorkflowResultItemPresentation(
                Path.GetFileName(path), PathDisplayFormatter.Shorten(path), state));
        }
        target.RefreshItemsState();

        var firstOutput = paths.FirstOrDefault();
        // Open launches only the first output and exists only when there is at least one path.
        target.OpenResultCommand = firstOutput is null
            ? null
            : new RelayCommand(() => ShellFileLauncher.OpenFile(firstOutput));
        target.OpenOutputFolderCommand = string.IsNullOrWhiteSpace(outputFolder)
            ? null
            : new RelayCommand(() =>
            {
                // One output that still exists is revealed in its folder; if reveal reports
                // failure, or there are several outputs, the folder itself is opened.
                if (paths.Length == 1 && File.Exists(paths[0]) && outputFolderLauncher.RevealFile(paths[0]))
                {
                    return;
                }

                outputFolderLauncher.OpenFolder(outputFolder);
            });
        // Sharing is offered only for a single output the share service accepts; a false result
        // from ShareFileAsync shows an error dialog.
        target.ShareResultCommand = paths.Length == 1 && fileShareService.CanShare(paths[0])
            ? new AsyncRelayCommand(async () =>
            {
                if (!await fileShareService.ShareFileAsync(paths[0]))
                {
                    await new WpfDialogService().ShowErrorAsync(
                        localizationService.GetString("Share.Error.Title"),
                        localizationService.GetString("Share.Error.FileUnavailable"));
                }
            })
            : null;
        // Passing null for either command clears any previous one.
        target.RunAgainCommand = primaryCommand;
        target.ResetCommand = secondaryCommand;
        OnWorkflowResultPresentationChanged(target);
    }

    /// <summary>
    /// Called after every write; the base raises HasWorkflowResult only for the page's own
    /// presentation, since that property reads nothing else.
    /// </summary>
    protected virtual void OnWorkflowResultPresentationChanged(
        WorkflowResultPresentation presentation)
    {
        if (ReferenceEquals(presentation, WorkflowResult))
        {
            OnPropertyChanged(nameof(HasWorkflowResult));
        }
    }
}
