using System.Runtime.InteropServices;

namespace BraroFen.Services;

/// <summary>
/// Detects package identity through Win32 so release-update decisions are testable
/// without coupling application services to native API calls.
/// </summary>
public sealed class WindowsAppDistributionChannelProvider : IAppDistributionChannelProvider
{
    private const int ErrorInsufficientBuffer = 122;

    public AppDistributionChannel CurrentChannel =>
        GetCurrentPackageFullNameLength() == ErrorInsufficientBuffer
            ? AppDistributionChannel.Msix
            : AppDistributionChannel.Installer;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(
        ref int packageFullNameLength,
        char[]? packageFullName);

    private static int GetCurrentPackageFullNameLength()
    {
        int length = 0;
        return GetCurrentPackageFullName(ref length, null);
    }
}
