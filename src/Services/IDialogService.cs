/*
 * Declares the request records for the review, folder-scope, engagement and beta prompts, and the
 * dialog contract used to ask the user things. File and folder picking, confirmation and the
 * string-based error dialog have no default body, so every implementation must supply them. The
 * other members have default bodies that reject a null request and then give the most cautious
 * answer (cancel, false or closed). An implementation that overrides none of them therefore never
 * starts a folder import and never reports that the user accepted a donation or review prompt.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed record StoreReviewPromptRequest(
    string Title,
    string Message,
    string ReviewButtonText,
    string LaterButtonText,
    string ReviewUrl);

public sealed record FolderImportScopeRequest(
    string Title,
    string Message,
    string CurrentFolderButtonText,
    string IncludeSubfoldersButtonText,
    string CancelButtonText);

public sealed record EngagementPromptRequest(
    EngagementPromptKind Kind,
    string Title,
    string Message,
    string PrimaryButtonText,
    string LaterButtonText,
    string TargetUri);

public sealed record FeatureBetaNoticeRequest(
    string Title,
    string Message,
    string FeedbackButtonText,
    string SupportButtonText);

public interface IDialogService
{
    Task<IReadOnlyList<string>> PickFilesAsync(FilePickerRequest request, CancellationToken cancellationToken = default);

    Task<string?> PickSaveFileAsync(FilePickerRequest request, CancellationToken cancellationToken = default);

    Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken cancellationToken = default);

    Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken = default);

    Task ShowErrorAsync(string title, string message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports false unless an implementation overrides it.
    /// </summary>
    bool IsModalDialogOpen => false;

    /// <summary>
    /// By default a non-null request resolves to Cancel, and a null request throws before any task
    /// is returned.
    /// </summary>
    Task<FolderImportScopeDecision> ChooseFolderImportScopeAsync(FolderImportScopeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(FolderImportScopeDecision.Cancel);
    }

    /// <summary>
    /// Only Title and Message are passed on to the string overload, so an implementation that
    /// overrides just that overload still handles this form.
    /// </summary>
    Task ShowErrorAsync(ErrorDialogRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return ShowErrorAsync(request.Title, request.Message, cancellationToken);
    }

    Task<bool> ShowDonationPromptAsync(DonationPromptRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(false);
    }

    Task<bool> ShowStoreReviewPromptAsync(StoreReviewPromptRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(false);
    }

    /// <summary>
    /// The default routes by Kind, and every kind other than Donation goes to the store-review
    /// prompt. TargetUri fills the last argument of the donation request and the ReviewUrl of the
    /// review request. For example, a Donation request whose donation prompt returns true yields
    /// Primary, and a false result yields Later. With the defaults for both prompts the answer is
    /// always Later.
    /// </summary>
    async Task<EngagementPromptDecision> ShowEngagementPromptAsync(EngagementPromptRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        bool primary = request.Kind == EngagementPromptKind.Donation
            ? await ShowDonationPromptAsync(
                new DonationPromptRequest(
                    request.Title,
                    request.Message,
                    request.PrimaryButtonText,
                    request.LaterButtonText,
                    request.TargetUri),
                cancellationToken).ConfigureAwait(false)
            : await ShowStoreReviewPromptAsync(
                new StoreReviewPromptRequest(
                    request.Title,
                    request.Message,
                    request.PrimaryButtonText,
                    request.LaterButtonText,
                    request.TargetUri),
                cancellationToken).ConfigureAwait(false);

        return primary ? EngagementPromptDecision.Primary : EngagementPromptDecision.Later;
    }

    /// <summary>
    /// By default a non-null request resolves to Closed.
    /// </summary>
    Task<FeatureBetaNoticeDecision> ShowFeatureBetaNoticeAsync(FeatureBetaNoticeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(FeatureBetaNoticeDecision.Closed);
    }
}
