using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo.Services.Navigation;

/// <summary>
/// A place that can show a view model.
/// </summary>
public interface INavigationHost
{
    /// <summary>
    /// Binds the setter the host uses for its current page.
    /// </summary>
    void Bind(Action<ObservableObject> setCurrentPage);
}
