/*
 * Downloads an asset per request and returns a VerifiedAssetDownloadResult, reporting optional
 * progress and honouring the cancellation token passed in.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using BraroFen.Models;

namespace BraroFen.Services;

public interface IVerifiedAssetDownloader
{
    Task<VerifiedAssetDownloadResult> DownloadAsync(
        VerifiedAssetDownloadRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
