using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Services.Navigation;

namespace Valdazo.ViewModels;

/// <summary>
/// Navigation host used by the parameterless shell view-model for design-time previews; it does nothing.
/// </summary>
internal sealed class DesignTimeNavigationHost : INavigationHost
{
    /// <summary>
    /// Ignores the callback, so the design-time shell stays on the queue page.
    /// </summary>
    public void Bind(Action<ObservableObject> setCurrentPage) { }
}
