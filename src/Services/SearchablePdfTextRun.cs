/*
 * Immutable value holding one text run's text, box, orientation and optional replacement text.
 */
namespace BraroFen.Services;

/// <summary>
/// Defaults describe an unrotated run: along (1,0), down (0,1), NaN baseline.
/// </summary>
public sealed record SearchablePdfTextRun(
    string Text,
    double X,
    double Top,
    double Width,
    double Height,
    string? ActualText = null,
    double BaselineAngleDegrees = 0,
    int SequenceIndex = -1,
    double AlongX = 1,
    double AlongY = 0,
    double DownX = 0,
    double DownY = 1,
    double BaselineX = double.NaN,
    double BaselineY = double.NaN,
    int ActualTextGroupIndex = -1);
