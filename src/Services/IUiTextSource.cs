using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Current UI strings.
/// </summary>
public interface IUiTextSource
{
    /// <summary>
    /// Read Text again after TextChanged fires, because the UI strings may have changed.
    /// </summary>
    UiText Text { get; }
    event EventHandler<UiTextChange>? TextChanged;
}
