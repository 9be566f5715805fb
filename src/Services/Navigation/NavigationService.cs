/*
 * Navigation works in two steps: the shell passes a page-setting callback to Bind, then each
 * NavigateTo resolves the requested ViewModel from the service provider and hands it to that
 * callback. A later Bind replaces the earlier callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Services.Navigation;

// Resolves the target ViewModel from DI and hands it to the host.
internal sealed class NavigationService : INavigationService, INavigationHost
{
    private readonly IServiceProvider _services;
    private Action<ObservableObject>? _setCurrentPage;

    public NavigationService(IServiceProvider services)
    {
        _services = services;
    }

    public void Bind(Action<ObservableObject> setCurrentPage)
    {
        _setCurrentPage = setCurrentPage;
    }

    public void NavigateTo<TViewModel>() where TViewModel : ObservableObject
    {
        if (_setCurrentPage is null)
            throw new InvalidOperationException("Navigation host is not bound. MainShellViewModel must be constructed before NavigateTo is called.");

        // GetRequiredService throws when the ViewModel type is not registered, so nothing is
        // passed to the host.
        var viewModel = _services.GetRequiredService<TViewModel>();
        _setCurrentPage(viewModel);
    }
}
