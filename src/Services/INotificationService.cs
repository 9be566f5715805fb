using Avalonia.Controls.Notifications;

namespace Valdazo.Services;

/// <summary>
/// Contract for the app's notifications, using Avalonia's <c>NotificationType</c>.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// With no type given, the notification shows as Information.
    /// </summary>
    void Show(string title, string message, NotificationType type = NotificationType.Information);
}
