namespace BraroFen.Services;

/// <summary>Reports the distribution channel of the running app.</summary>
public interface IAppDistributionChannelProvider
{
    AppDistributionChannel CurrentChannel { get; }
}
