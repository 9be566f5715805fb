/*
 * Copies text to the clipboard of an attached window and reports the result through localized
 * notifications. Attach must be called first; until then every copy shows an unavailable error.
 * Empty text shows a warning instead of copying, and a success notification appears only when a
 * message is passed.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

public class ClipboardService : IClipboardService
{
    private readonly INotificationService _notifications;
    private readonly ILogger<ClipboardService> _logger;
    /// <summary>
    /// Set by Attach and replaced by each later call; while null, copies cannot reach a clipboard.
    /// </summary>
    private TopLevel? _topLevel;

    public ClipboardService(INotificationService notifications, ILogger<ClipboardService> logger)
    {
        _notifications = notifications;
        _logger = logger;
    }

    public void Attach(TopLevel topLevel)
    {
        _topLevel = topLevel;
    }

    public async Task CopyAsync(string text, string? successMessage = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            var ui = LocalizationService.Instance.Text;
            _notifications.Show(ui["Clipboard_NothingToCopyTitle"], ui["Clipboard_NothingToCopyMessage"], NotificationType.Warning);
            return;
        }

        var clipboard = _topLevel?.Clipboard;
        if (clipboard is null)
        {
            var ui = LocalizationService.Instance.Text;
            _notifications.Show(ui["Clipboard_UnavailableTitle"], ui["Clipboard_UnavailableMessage"], NotificationType.Error);
            return;
        }

        try
        {
            await clipboard.SetTextAsync(text);
            // Without a message the copy succeeds silently.
            if (!string.IsNullOrEmpty(successMessage))
            {
                _notifications.Show(LocalizationService.Instance.Text["Clipboard_CopiedTitle"], successMessage, NotificationType.Success);
            }
        }
        catch (System.Exception ex)
        {
            // Failures are logged and shown with the exception message instead of being thrown, so
            // callers need no error handling.
            _logger.LogWarning(ex, "Clipboard copy failed");
            _notifications.Show(LocalizationService.Instance.Text["Clipboard_CopyFailedTitle"], ex.Message, NotificationType.Error);
        }
    }
}
