namespace BraroFen.ViewModels.Pages;

/// <summary>
/// A prepared third-party licence row shown in the footer popover.
/// </summary>
public sealed record ThirdPartyAcknowledgementViewModel(
    string Name,
    string Version,
    string License,
    string ProjectUrl);
