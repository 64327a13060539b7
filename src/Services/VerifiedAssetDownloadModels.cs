/*
 * The request, result and failure types of IVerifiedAssetDownloader. A request names one asset, its
 * two pinned sources (primary first, fallback second), the staging folder for partial downloads,
 * the destination it is moved to once verified, and the pinned size and SHA-256 it must match.
 * When neither source yields a matching file, VerifiedAssetDownloadException carries one failure
 * per source: its host, its position and the type name of the error.
 */
namespace BraroFen.Services;

public sealed record VerifiedAssetDownloadRequest(
    string AssetId,
    IReadOnlyList<Uri> Sources,
    string StagingDirectory,
    string DestinationPath,
    long ExpectedSize,
    long MaximumSize,
    string Sha256)
{
    public Uri PrimarySource => Sources[0];

    public Uri FallbackSource => Sources[1];
}

public sealed record VerifiedAssetDownloadResult(
    Uri Source,
    int SourceIndex,
    string DestinationPath,
    long Size,
    string Sha256);

public sealed record VerifiedAssetSourceFailure(
    string Host,
    int SourceIndex,
    string ErrorType);

public sealed class VerifiedAssetDownloadException : Exception
{
    public VerifiedAssetDownloadException(
        string message,
        IReadOnlyList<VerifiedAssetSourceFailure> failures,
        Exception? innerException = null)
        : base(message, innerException)
    {
        this.Failures = failures;
    }

    public IReadOnlyList<VerifiedAssetSourceFailure> Failures { get; }
}
