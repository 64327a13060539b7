/*
 * Asks the user to confirm before an operation produces many output files, using the on/off switch
 * and the threshold from settings.
 */
namespace BraroFen.Services;

public sealed class ManyOutputConfirmationGuard
{
    private readonly ILocalizationService? localizationService;
    private readonly IDialogService? dialogService;
    private readonly ISettingsService? settingsService;
    public ManyOutputConfirmationGuard(ILocalizationService? localizationService, IDialogService? dialogService, ISettingsService? settingsService)
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService;
        this.settingsService = settingsService;
    }
    public Task<bool> ConfirmIfNeededAsync(int outputCount, CancellationToken cancellationToken = default)
    {
        // Without a settings service, confirmation is on and the threshold is 25: 24 outputs pass
        // silently, and 25 or more open the dialog. When confirmation is switched off, every count
        // returns true.
        if (!(settingsService?.Current.ConfirmManyOutputs ?? true) || outputCount < (settingsService?.Current.ManyOutputsWarningThreshold ?? 25))
            return Task.FromResult(true);
        // The dialog's answer becomes the result, and the message receives outputCount as its
        // format argument.
        return dialogService!.ConfirmAsync(
            new ConfirmationRequest(
                localizationService!.GetString("Split.Warning.ManyFiles.Title"),
                localizationService.Format("Split.Warning.ManyFiles.Message", outputCount),
                localizationService.GetString("Common.OK"),
                localizationService.GetString("Common.Cancel")),
            cancellationToken);
    }
}
