/*
 * Shows the document correction beta notice at most once per coordinator instance and acts on the
 * user's choice. Calls run one at a time through a one-slot semaphore. Each call waits until no
 * other modal dialog is open, then builds the localized request and shows it through the dialog
 * service. A feedback choice opens a mail link and a support choice opens a web page through the
 * injected opener. Failures other than cancellation are swallowed.
 */
namespace BraroFen.Services;

public sealed class FeaturePreviewNoticeCoordinator : IFeaturePreviewNoticeCoordinator
{
    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly Action<string> externalUriOpener;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Read and written only while holding gate, so a second concurrent caller waits and then
    /// returns early.
    /// </summary>
    private bool documentCorrectionNoticeShown;

    public FeaturePreviewNoticeCoordinator(
        ILocalizationService localizationService,
        IDialogService dialogService,
        Action<string>? externalUriOpener = null)
    {
        this.localizationService = localizationService;
        this.dialogService = dialogService;
        this.externalUriOpener = externalUriOpener ?? TryOpenExternalUri;
    }

    public async Task ShowDocumentCorrectionNoticeIfNeededAsync(CancellationToken cancellationToken = default)
    {
        // Acquired before the try block, so a cancelled wait throws without reaching the Release
        // in finally.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            if (documentCorrectionNoticeShown)
            {
                return;
            }

            while (dialogService.IsModalDialogOpen)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(150), cancellationToken).ConfigureAwait(true);
            }

            var request = new FeatureBetaNoticeRequest(
                localizationService.GetString("DocumentCorrection.BetaNotice.Title"),
                localizationService.GetString("DocumentCorrection.BetaNotice.Message"),
                localizationService.GetString("DocumentCorrection.BetaNotice.Feedback"),
                localizationService.GetString("DocumentCorrection.BetaNotice.Support"));
            // Set before the dialog is awaited, so a dialog that throws or is cancelled still
            // counts as shown and is not offered again.
            documentCorrectionNoticeShown = true;

            var decision = await dialogService.ShowFeatureBetaNoticeAsync(request, cancellationToken).ConfigureAwait(true);
            if (decision == FeatureBetaNoticeDecision.SendFeedback)
            {
                externalUriOpener("mailto:feedback@support.example?subject=Taldetix%20PDF%20Tools%20-%20Document%20Correction%20Beta%20Feedback");
            }
            else if (decision == FeatureBetaNoticeDecision.SupportDevelopment)
            {
                externalUriOpener("https://vendor.example/donate");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A secondary beta notice must not disturb document correction work.
        }
        finally
        {
            gate.Release();
        }
    }

    private static void TryOpenExternalUri(string uri)
    {
        try
        {
            SafeProcessLauncher.TryOpenShell(uri);
        }
        catch
        {
            // Link activation failures are ignored.
        }
    }
}
