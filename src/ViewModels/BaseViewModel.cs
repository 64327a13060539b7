using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroFen.ViewModels;

/// <summary>Common base of the program's view models: change notification through the toolkit.</summary>
public abstract class BaseViewModel : ObservableObject
{
}
