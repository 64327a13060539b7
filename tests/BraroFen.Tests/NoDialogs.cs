/*
 * A dialog service for tests that never waits on a user. Pickers return no files, no save path and
 * no folder, confirmations answer no, errors are dropped, and each answer is an already completed
 * task.
 */
namespace BraroFen.Tests;

/// <summary>A dialog service that picks nothing and confirms nothing.</summary>
public sealed class NoDialogs : IDialogService
{
    public Task<IReadOnlyList<string>> PickFilesAsync(FilePickerRequest request, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<string>>([]);

    public Task<string?> PickSaveFileAsync(FilePickerRequest request, CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);

    public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);

    public Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken = default) => Task.FromResult(false);

    public Task ShowErrorAsync(string title, string message, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
