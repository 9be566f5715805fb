/*
 * OpenStocks records a Stocks-section request, optionally naming a connection, before navigating
 * to the settings ViewModel; TakePending returns that request once and clears it, so a second call
 * yields null.
 */
using Valdazo.ViewModels;

namespace Valdazo.Services.Navigation;

internal sealed class SettingsNavigator : ISettingsNavigator
{
    private readonly INavigationService _navigation;
    private SettingsRequest? _pending;

    public SettingsNavigator(INavigationService navigation)
    {
        _navigation = navigation;
    }

    public void OpenStocks(Guid? connectionId = null)
    {
        _pending = new SettingsRequest(SettingsSection.Stocks, connectionId);
        _navigation.NavigateTo<SettingsWindowViewModel>();
    }

    public SettingsRequest? TakePending()
    {
        var pending = _pending;
        _pending = null;

        return pending;
    }
}
