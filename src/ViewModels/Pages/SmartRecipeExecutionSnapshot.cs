/*
 * Positional record carrying the settings for one smart recipe run: input paths and total size,
 * output folder and naming, metadata removal, OCR language choice, compression and target size.
 */
using BraroFen.Models;

namespace BraroFen.ViewModels.Pages;

internal sealed record SmartRecipeExecutionSnapshot(
    string RecipeKey,
    string RecipeName,
    IReadOnlyList<string> InputPaths,
    string OutputFolder,
    string OutputNamingPattern,
    bool RemoveMetadata,
    bool UseOcr,
    bool UseCompression,
    string OcrLanguageCode,
    OcrLanguageSelectionMode OcrLanguageSelectionMode,
    IReadOnlyList<string> OcrCandidateLanguageCodes,
    bool ShowsTargetSize,
    long? TargetSizeBytes,
    string TargetSizeLabel,
    long InputTotalBytes);
