/*
 * Describes one smart recipe for display and input checks. Its texts are kept as resource keys and
 * looked up through the localization service each time a text property is read, so they follow the
 * current language. Input-count limits and option flags are fixed at construction, and the limits
 * are validated there. After a language change, callers invoke RefreshLocalization so bound views
 * re-read every localized property.
 */
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed class SmartRecipeDefinitionViewModel : BaseViewModel
{
    private readonly ILocalizationService localizationService;
    private readonly string nameKey;
    private readonly string descriptionKey;
    private readonly string filesNeededKey;
    private readonly string expectedOutputKey;
    private readonly IReadOnlyList<string> stepKeys;

    public SmartRecipeDefinitionViewModel(
        string key,
        string nameKey,
        string descriptionKey,
        string filesNeededKey,
        string expectedOutputKey,
        IReadOnlyList<string> stepKeys,
        ILocalizationService localizationService,
        int minimumInputCount = 1,
        int? maximumInputCount = null,
        bool isBeta = false,
        bool showsTargetSize = false,
        bool showsCleanMetadataOption = false,
        bool showsOcrOption = false,
        bool showsCompressOption = false)
    {
        // A null maximum means there is no upper bound, so the maximum is compared with the
        // minimum only when it has a value.
        if (minimumInputCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumInputCount), "A smart recipe must require at least one input.");
        }

        if (maximumInputCount.HasValue && maximumInputCount.Value < minimumInputCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumInputCount),
                "The maximum input count cannot be lower than the minimum input count.");
        }

        Key = key;
        this.nameKey = nameKey;
        this.descriptionKey = descriptionKey;
        this.filesNeededKey = filesNeededKey;
        this.expectedOutputKey = expectedOutputKey;
        this.stepKeys = stepKeys;
        this.localizationService = localizationService;
        MinimumInputCount = minimumInputCount;
        MaximumInputCount = maximumInputCount;
        IsBeta = isBeta;
        ShowsTargetSize = showsTargetSize;
        ShowsCleanMetadataOption = showsCleanMetadataOption;
        ShowsOcrOption = showsOcrOption;
        ShowsCompressOption = showsCompressOption;
    }

    public string Key { get; }

    public string Name => localizationService.GetString(nameKey);

    public string BetaLabel => localizationService.GetString("Common.Beta");

    /// <summary>
    /// Appends the beta label only when the recipe is beta and the label resolves to non-blank
    /// text, giving for example "Name, Beta"; otherwise it returns the name alone.
    /// </summary>
    public string AccessibleName => IsBeta && !string.IsNullOrWhiteSpace(BetaLabel)
        ? $"{Name}, {BetaLabel}"
        : Name;

    public string Description => localizationService.GetString(descriptionKey);

    public string FilesNeeded => localizationService.GetString(filesNeededKey);

    public string ExpectedOutput => localizationService.GetString(expectedOutputKey);

    /// <summary>
    /// Builds a new array on each read, keeping the order of stepKeys.
    /// </summary>
    public IReadOnlyList<string> Steps =>
        stepKeys.Select(localizationService.GetString).ToArray();

    public int MinimumInputCount { get; }

    public int? MaximumInputCount { get; }

    /// <summary>
    /// The minimum is not considered here: a maximum of 1 gives false, while a null maximum or a
    /// maximum of 3 gives true.
    /// </summary>
    public bool AllowsMultipleInputs => MaximumInputCount is null or > 1;

    public bool IsBeta { get; }

    public bool ShowsTargetSize { get; }

    public bool ShowsCleanMetadataOption { get; }

    public bool ShowsOcrOption { get; }

    public bool ShowsCompressOption { get; }

    /// <summary>
    /// Both bounds are inclusive: with a minimum of 2 and a maximum of 5, counts 2 through 5 pass,
    /// and with a null maximum any count of at least 2 passes.
    /// </summary>
    public bool AcceptsInputCount(int inputCount)
    {
        return inputCount >= MinimumInputCount
            && (MaximumInputCount is null || inputCount <= MaximumInputCount.Value);
    }

    /// <summary>
    /// AccessibleName is notified as well because it is built from Name and BetaLabel; Key, the
    /// counts and the flags are left out since they never change.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(BetaLabel));
        OnPropertyChanged(nameof(AccessibleName));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(FilesNeeded));
        OnPropertyChanged(nameof(ExpectedOutput));
        OnPropertyChanged(nameof(Steps));
    }
}
