/*
 * Declares the contract for the downloadable correction engine's lifecycle, covering install,
 * repair, offline import from a source path, update to a given package and removal. Each of these
 * returns the resulting status, and all but removal can report progress. The current package,
 * state, active model path, version and last verification time are exposed as properties, and
 * StateChanged signals when they change. Callers obtain the model through a lease rather than
 * reading ActiveModelPath directly.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IDocumentCorrectionEnginePackageService
{
    /// <summary>
    /// Uses plain EventHandler, so the event carries no change details and subscribers must read
    /// the properties again.
    /// </summary>
    event EventHandler? StateChanged;

    DocumentCorrectionEnginePackage? Package { get; }

    DocumentCorrectionEngineState State { get; }

    string? ActiveModelPath { get; }

    string? ActiveVersion { get; }

    DateTimeOffset? LastVerifiedUtc { get; }

    Task<DocumentCorrectionEngineStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<DocumentCorrectionEngineStatus> InstallAsync(
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    Task<DocumentCorrectionEngineStatus> RepairAsync(
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    Task<DocumentCorrectionEngineStatus> ImportOfflineAsync(
        string sourcePath,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    Task<DocumentCorrectionEngineStatus> UpdateAsync(
        DocumentCorrectionEnginePackage package,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);

    Task<DocumentCorrectionEngineStatus> RemoveAsync(CancellationToken cancellationToken = default);

    Task<IDocumentCorrectionEngineLease> AcquireModelLeaseAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// By default the offered package is ignored and the current status is returned unchanged.
    /// </summary>
    Task<DocumentCorrectionEngineStatus> SetAvailablePackageAsync(
        DocumentCorrectionEnginePackage package,
        CancellationToken cancellationToken = default)
    {
        return GetStatusAsync(cancellationToken);
    }
}
