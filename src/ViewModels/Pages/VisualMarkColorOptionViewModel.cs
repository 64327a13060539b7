/*
 * Pairs a fixed hex colour with a localized label, parsing the colour once into a frozen brush and
 * reloading the label whenever RefreshLocalization is called; ToString returns the label for
 * plain-text display.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

/// <summary>
/// Presents a stable hex colour value as an explicit localized option.
/// </summary>
public sealed class VisualMarkColorOptionViewModel : ObservableObject
{
    private readonly ILocalizationService localizationService;
    private readonly string labelKey;

    public string Label { get; private set; } = string.Empty;

    public VisualMarkColorOptionViewModel(
        string labelKey,
        string hex,
        ILocalizationService localizationService)
    {
        this.labelKey = labelKey;
        Hex = hex;
        this.localizationService = localizationService;
        Brush = CreateBrush(hex);
        RefreshLocalization();
    }

    public string Hex { get; }

    public Brush Brush { get; }

    public void RefreshLocalization()
    {
        Label = localizationService.GetString(labelKey);
        OnPropertyChanged(nameof(Label));
    }

    public override string ToString() => Label;

    private static Brush CreateBrush(string hex)
    {
        // An unparsable hex string throws here, so the constructor fails; freezing makes the brush
        // read-only and usable across threads.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
