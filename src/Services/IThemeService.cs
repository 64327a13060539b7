/*
 * Reads and changes the app theme and raises property-change notifications through
 * INotifyPropertyChanged.
 */
using System.ComponentModel;
using BraroFen.Models;

namespace BraroFen.Services;

public interface IThemeService : INotifyPropertyChanged
{
    ThemeMode CurrentTheme { get; }

    bool IsDarkTheme { get; }

    void ApplyTheme(ThemeMode theme);

    void ToggleTheme();

}
