/*
 * Supplies interface text for the sixteen supported languages, from one JSON file per language
 * code. Each file is a flat map of key to string. SetLanguage normalizes and checks a code, then
 * stores it in CurrentLanguageCode; changing it also announces the culture, comparer, XML language
 * and flow direction built from it. GetString looks in the current language's map, then in
 * English, and returns an empty string if neither has a usable value. Each map is read on first
 * use and cached for the life of the instance, and missing keys, missing files and load errors are
 * logged as warnings without throwing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroFen.Services;

public sealed partial class JsonLocalizationService : ObservableObject, ILocalizationService
{
    public static IReadOnlyList<string> SupportedCodes { get; } = ["en", "tr", "de", "es", "fr", "it", "pt", "ru", "ar", "he", "hi", "id", "ja", "ko", "vi", "zh"];
    private readonly string localizationDirectory;
    private readonly IAppLogger logger;
    /// <summary>
    /// Cache keyed by normalized language code, so a language is read from disk at most once per
    /// instance, even when that read failed.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> dictionaries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds "language:key" markers so each missing key is logged once per language instead of on
    /// every lookup.
    /// </summary>
    private readonly HashSet<string> loggedMissingKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each supported code to a regional culture. SetLanguage only stores codes from
    /// SupportedCodes, and each of them has an entry here, so the indexer in CurrentCulture finds
    /// it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CultureNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "en-US", ["tr"] = "tr-TR", ["de"] = "de-DE", ["es"] = "es-ES", ["fr"] = "fr-FR", ["it"] = "it-IT", ["pt"] = "pt-BR", ["ru"] = "ru-RU", ["ar"] = "ar-SA", ["he"] = "he-IL", ["hi"] = "hi-IN", ["id"] = "id-ID", ["ja"] = "ja-JP", ["ko"] = "ko-KR", ["vi"] = "vi-VN", ["zh"] = "zh-CN"
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentFlowDirection))]
    [NotifyPropertyChangedFor(nameof(CurrentCulture))]
    [NotifyPropertyChangedFor(nameof(CurrentCompareInfo))]
    [NotifyPropertyChangedFor(nameof(CurrentXmlLanguage))]
    private string currentLanguageCode = "en";
    public JsonLocalizationService(IAppLogger? logger = null, string? localizationDirectory = null, string initialLanguageCode = "en")
    {
        this.logger = logger ?? NullAppLogger.Instance;
        this.localizationDirectory = string.IsNullOrWhiteSpace(localizationDirectory) ? Path.Combine(AppContext.BaseDirectory, "Localization") : localizationDirectory;
        // Goes through SetLanguage, so a blank or unsupported initial code still ends up as a
        // valid code, "en" at worst.
        SetLanguage(initialLanguageCode);
    }
    public IReadOnlyList<string> SupportedLanguageCodes => SupportedCodes;
    public CultureInfo CurrentCulture => CultureInfo.GetCultureInfo(CultureNames[CurrentLanguageCode]);
    public CompareInfo CurrentCompareInfo => CurrentCulture.CompareInfo;
    public XmlLanguage CurrentXmlLanguage => XmlLanguage.GetLanguage(CurrentCulture.IetfLanguageTag);
    /// <summary>
    /// Only Arabic and Hebrew switch the layout to right-to-left.
    /// </summary>
    public FlowDirection CurrentFlowDirection => IsRightToLeftLanguage(CurrentLanguageCode) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public string GetString(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;
        // Keys compare ordinally, so their case must match the JSON exactly. A value that is blank
        // or just repeats its own key counts as untranslated.
        if (LoadDictionary(CurrentLanguageCode).TryGetValue(key, out string? value) && IsUsableValue(value, key)) return value;
        // English doubles as the fallback; when the current language is English this repeats the
        // same lookup.
        if (LoadDictionary("en").TryGetValue(key, out string? fallback) && IsUsableValue(fallback, key))
        {
            LogMissingKey(key, CurrentLanguageCode);
            return fallback;
        }
        // Neither map has a usable value, so the miss is recorded for both languages and the
        // caller gets an empty string rather than the raw key.
        LogMissingKey(key, CurrentLanguageCode);
        LogMissingKey(key, "en");
        return string.Empty;
    }
    /// <summary>
    /// Numbers and dates in args follow the current culture. A missing key gives an empty format
    /// string and so an empty result.
    /// </summary>
    public string Format(string key, params object[] args) => string.Format(CurrentCulture, GetString(key), args);
    public bool SetLanguage(string languageCode)
    {
        // Example: " PT-BR " becomes "pt", which is supported, so it is stored and true is
        // returned. "xx" is stored as "en" and false is returned, while blank input normalizes to
        // "en" and returns true.
        string normalized = NormalizeLanguageCode(languageCode);
        CurrentLanguageCode = SupportedCodes.Contains(normalized, StringComparer.OrdinalIgnoreCase) ? normalized : "en";
        return CurrentLanguageCode.Equals(normalized, StringComparison.OrdinalIgnoreCase);
    }
    public static bool IsRightToLeftLanguage(string languageCode) => languageCode.Equals("ar", StringComparison.OrdinalIgnoreCase) || languageCode.Equals("he", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyDictionary<string, string> LoadDictionary(string languageCode)
    {
        string normalizedLanguageCode = NormalizeLanguageCode(languageCode);
        if (dictionaries.TryGetValue(normalizedLanguageCode, out IReadOnlyDictionary<string, string>? cached)) return cached;
        string filePath = Path.Combine(localizationDirectory, normalizedLanguageCode + ".json");
        // A missing file caches an empty map, so later lookups fall through to English without
        // touching the disk again.
        if (!File.Exists(filePath))
        {
            LogMissingFile(normalizedLanguageCode, filePath);
            dictionaries[normalizedLanguageCode] = new Dictionary<string, string>(StringComparer.Ordinal);
            return dictionaries[normalizedLanguageCode];
        }

        try
        {
            string json = File.ReadAllText(filePath);
            // A document holding only JSON null deserializes to null and is treated as an empty
            // map; a non-string value raises JsonException and is handled below.
            Dictionary<string, string>? values = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            dictionaries[normalizedLanguageCode] = new Dictionary<string, string>(values, StringComparer.Ordinal);
            return dictionaries[normalizedLanguageCode];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only file and parse errors are absorbed, and the language is then cached as empty,
            // the same as a missing file.
            LogLocalizationError(normalizedLanguageCode, filePath, ex);
            dictionaries[normalizedLanguageCode] = new Dictionary<string, string>(StringComparer.Ordinal);
            return dictionaries[normalizedLanguageCode];
        }
    }

    private static string NormalizeLanguageCode(string? languageCode)
    {
        // Regional variants of supported codes are folded to those codes. Any other code passes
        // through lowercased and is rejected later by SetLanguage.
        if (string.IsNullOrWhiteSpace(languageCode)) return "en";
        string normalized = languageCode.Trim().ToLowerInvariant();
        return normalized switch
        {
            "pt-br" => "pt",
            "zh-cn" or "zh-hans" or "zh-hans-cn" => "zh",
            _ => normalized,
        };
    }
    private static bool IsUsableValue(string value, string key) => !string.IsNullOrWhiteSpace(value) && !string.Equals(value.Trim(), key, StringComparison.Ordinal);

    private void LogMissingKey(string key, string languageCode)
    {
        string marker = languageCode + ":" + key;
        if (!loggedMissingKeys.Add(marker)) return;
        WriteLog("Missing localization key.", new Dictionary<string, string> { ["Language"] = languageCode, ["Key"] = key });
    }

    private void LogMissingFile(string languageCode, string filePath) => WriteLog("Missing localization file.", new Dictionary<string, string> { ["Language"] = languageCode, ["FilePath"] = filePath });
    private void LogLocalizationError(string languageCode, string filePath, Exception exception) => WriteLog("Localization file could not be loaded.", new Dictionary<string, string> { ["Language"] = languageCode, ["FilePath"] = filePath, ["Exception"] = exception.GetType().Name });

    private void WriteLog(string message, IReadOnlyDictionary<string, string> diagnostics)
    {
        // Logging is fire-and-forget so GetString stays synchronous. An unfinished write gets an
        // empty continuation and is never awaited, and any exception from the logger is swallowed
        // so a lookup never fails because of logging.
        try
        {
            ValueTask<string> writeTask = logger.WriteAsync(AppLogLevel.Warning, message, diagnostics: diagnostics);
            if (!writeTask.IsCompletedSuccessfully)
            {
                _ = writeTask.AsTask().ContinueWith(static _ => { }, TaskScheduler.Default);
            }
        }
        catch { }
    }
}
