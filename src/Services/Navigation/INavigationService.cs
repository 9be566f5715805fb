using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo.Services.Navigation;

/// <summary>
/// Lets a view model ask for another surface without holding a reference to the shell
/// that shows it.
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// The view model type decides which surface is shown.
    /// </summary>
    void NavigateTo<TViewModel>() where TViewModel : ObservableObject;
}
