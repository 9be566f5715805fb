/*
 * Checks NotificationService. A notification shown before any window is attached must not appear
 * later, and one shown after Attach must appear in that window with its title and message.
 * UpdateLayout after each step lets the window build the notification visuals before the texts are
 * collected.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Services;

public class NotificationServiceTests
{
    [AvaloniaFact]
    public void Show_puts_the_notification_in_the_attached_window_and_drops_one_shown_before()
    {
        var notifications = new NotificationService();
        notifications.Show("Too early", "No window yet");
        var window = new Window();
        window.Show();

        notifications.Attach(window);
        window.UpdateLayout();
        notifications.Show("Saved", "photo.jpg was written", NotificationType.Success);
        window.UpdateLayout();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Saved", texts);
        Assert.Contains("photo.jpg was written", texts);
        Assert.DoesNotContain("Too early", texts);
    }
}
