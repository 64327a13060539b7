/*
 * Asks the user before an operation replaces output files that already exist. The pages plan their
 * outputs with ReplaceExistingConfirmed (the exact target names) and pass them here; the decision
 * says whether to go on and which collision behaviour the request then uses.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed record OutputReplacementDecision(bool ShouldContinue, OutputCollisionBehavior CollisionBehavior);

public sealed class OutputReplacementGuard
{
    private readonly ILocalizationService? localizationService;
    private readonly IDialogService? dialogService;

    /// <summary>
    /// The settings are taken for the pages' common guard form; the overwrite setting
    /// (AppSettings.DefaultOverwriteBehavior) holds only AutoRename, which is what a run without
    /// a replacement uses anyway.
    /// </summary>
    public OutputReplacementGuard(ILocalizationService? localizationService, IDialogService? dialogService, ISettingsService? settingsService)
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService;
    }

    public async Task<OutputReplacementDecision> ConfirmIfNeededAsync(
        IEnumerable<string> requestedOutputPaths,
        CancellationToken cancellationToken = default)
    {
        // With nothing in the way the request keeps AutoRename, so a file that appears meanwhile is
        // never replaced.
        var existingPaths = requestedOutputPaths
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (existingPaths.Length == 0)
        {
            return new OutputReplacementDecision(true, OutputCollisionBehavior.AutoRename);
        }

        // An existing output is replaced only when the user says so; declining stops the operation.
        var confirmed = await dialogService!.ConfirmAsync(
            new ConfirmationRequest(
                localizationService!.GetString("Output.Replace.Title"),
                localizationService.Format("Output.Replace.Message", existingPaths.Length, Path.GetFileName(existingPaths[0])),
                localizationService.GetString("Output.Replace.Confirm"),
                localizationService.GetString("Common.Cancel")),
            cancellationToken);
        return confirmed
            ? new OutputReplacementDecision(true, OutputCollisionBehavior.ReplaceExistingConfirmed)
            : new OutputReplacementDecision(false, OutputCollisionBehavior.AutoRename);
    }
}
