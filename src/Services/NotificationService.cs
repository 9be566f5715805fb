using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace Valdazo.Services;

public class NotificationService : INotificationService
{
    private WindowNotificationManager? _manager;

    /// <summary>
    /// Notifications show in the attached window; before a window is attached Show does nothing.
    /// </summary>
    public void Attach(TopLevel topLevel)
    {
        _manager = new WindowNotificationManager(topLevel);
    }

    public void Show(string title, string message, NotificationType type = NotificationType.Information)
        => _manager?.Show(new Notification(title, message, type));
}
