namespace BraroFen.Services;

/// <summary>How the running app was distributed.</summary>
public enum AppDistributionChannel
{
    Installer = 0,
    Msix = 1
}
