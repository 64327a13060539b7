using System.ComponentModel;
using System.Globalization;

namespace BraroFen.Services;

/// <summary>
/// Interface text for the current language. Raises PropertyChanged for CurrentLanguageCode when the
/// language changes. WPF-specific values (flow direction, XML language) stay on the implementation.
/// </summary>
public interface ILocalizationService : INotifyPropertyChanged
{
    IReadOnlyList<string> SupportedLanguageCodes { get; }
    string CurrentLanguageCode { get; }
    CultureInfo CurrentCulture { get; }
    CompareInfo CurrentCompareInfo { get; }
    string GetString(string key);
    string Format(string key, params object[] args);
    bool SetLanguage(string languageCode);
}
