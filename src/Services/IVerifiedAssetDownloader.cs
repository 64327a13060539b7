using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using BraroFen.Infrastructure;
using BraroFen.Models;
using BraroFen.Resources;

namespace BraroFen.Services;

public interface IVerifiedAssetDownloader
{
    Task<VerifiedAssetDownloadResult> DownloadAsync(
        VerifiedAssetDownloadRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}
