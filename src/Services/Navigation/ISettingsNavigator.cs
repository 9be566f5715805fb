namespace Valdazo.Services.Navigation;

public enum SettingsSection
{
    /// <summary>
    /// The default section.
    /// </summary>
    General,
    /// <summary>Stock connections.</summary>
    Stocks,
}

/// <summary>
/// Navigates to settings' own sub-surfaces.
/// </summary>
public interface ISettingsNavigator
{
    /// <summary>
    /// Navigates to the Stocks section. <paramref name="connectionId"/> says which
    /// connection to open.
    /// </summary>
    void OpenStocks(Guid? connectionId = null);

    /// <summary>
    /// Takes the pending request, leaving none behind.
    /// </summary>
    SettingsRequest? TakePending();
}
