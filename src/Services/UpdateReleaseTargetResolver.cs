/*
 * Chooses the link a user is sent to for an update. The link depends on how the app was installed,
 * not on the manifest, which is only checked for null. MSIX installs get the Store product link.
 * Other installs get a product page that is read once at construction from the assembly's
 * RepositoryUrl metadata. That page is kept only if it matches the expected HTTPS host and path;
 * otherwise the fallback constant is used.
 */
using System.Reflection;

namespace BraroFen.Services;

public sealed class UpdateReleaseTargetResolver : IUpdateReleaseTargetResolver
{
    public const string MicrosoftStoreProductUrl = "ms-windows-store://pdp/?ProductId=YOUR_STORE_PRODUCT_ID";
    public const string ProductPageFallbackUrl = "https://publisher.example/pdf-tools";

    private readonly IAppDistributionChannelProvider distributionChannelProvider;
    private readonly string productPageUrl;

    public UpdateReleaseTargetResolver(
        IAppDistributionChannelProvider? distributionChannelProvider = null,
        Assembly? metadataAssembly = null)
    {
        // Null arguments fall back to the Windows channel provider and to this type's own
        // assembly.
        this.distributionChannelProvider = distributionChannelProvider ?? new WindowsAppDistributionChannelProvider();
        // The product page is fixed here, but the channel is queried again on every Resolve call.
        productPageUrl = ResolveProductPageUrl(metadataAssembly ?? typeof(UpdateReleaseTargetResolver).Assembly);
    }

    public string Resolve(Models.UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        if (distributionChannelProvider.CurrentChannel == AppDistributionChannel.Msix)
        {
            return MicrosoftStoreProductUrl;
        }

        return productPageUrl;
    }

    /// <summary>
    /// Accepts any absolute https or ms-windows-store URI, whatever its host, so http links,
    /// relative paths and null all return false.
    /// </summary>
    public static bool IsSupportedReleaseTarget(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? releaseTargetUri)
            && (releaseTargetUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || releaseTargetUri.Scheme.Equals(
                    "ms-windows-store",
                    StringComparison.OrdinalIgnoreCase));
    }

    private static string ResolveProductPageUrl(Assembly assembly)
    {
        string? repositoryUrl = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key.Equals("RepositoryUrl", StringComparison.OrdinalIgnoreCase))
            ?.Value;

        // IsOfficialProductPage is true only for a parseable non-null string, so repositoryUrl is
        // non-null in that branch.
        return IsOfficialProductPage(repositoryUrl)
            ? repositoryUrl!
            : ProductPageFallbackUrl;
    }

    private static bool IsOfficialProductPage(string? value)
    {
        // Host and path compare case-insensitively, and trailing slashes are trimmed so both the
        // bare path and the path with a slash match. Query, fragment and port are not checked.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? productPageUri)
            && productPageUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && productPageUri.Host.Equals("publisher.example", StringComparison.OrdinalIgnoreCase)
            && productPageUri.AbsolutePath.TrimEnd('/').Equals("/pdf-tools", StringComparison.OrdinalIgnoreCase);
    }
}
