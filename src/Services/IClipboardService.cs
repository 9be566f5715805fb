namespace Valdazo.Services;

/// <summary>
/// Puts text on the system clipboard and confirms with a brief notification.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Copies <paramref name="text"/> and shows <paramref name="successMessage"/>
    /// when it has landed. Pass null to stay silent.
    /// </summary>
    Task CopyAsync(string text, string? successMessage = null);
}
