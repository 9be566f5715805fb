namespace Valdazo.Services;

/// <summary>
/// The tray icon's visibility, as a service.
/// </summary>
public interface ITrayController
{
    bool IsVisible { get; }
    /// <summary>
    /// Sets whether the tray icon shows; IsVisible reads the current state.
    /// </summary>
    void SetVisible(bool visible);
}
