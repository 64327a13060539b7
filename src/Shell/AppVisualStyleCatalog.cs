namespace BraroFen.Shell;

/// <summary>
/// Names the application-wide resources that controls look up by key (App.xaml defines them).
/// </summary>
public static class AppVisualStyleCatalog
{
    /// <summary>Resource key of the brand logo's SVG path inside the assembly.</summary>
    public const string AppLogoSvgResourcePath = "Assets/Brand/brarofen.svg";
}
