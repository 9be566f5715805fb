/*
 * Runs an update check on demand and reports the outcome as a notification titled with the app
 * title, mapping each outcome to a localized message and a severity; a cancelled check shows
 * nothing.
 */
using Avalonia.Controls.Notifications;

namespace Valdazo.Services;

/// <summary>
/// Settings' "Check for updates" button. Writes a notice rather than showing a
/// dialog.
/// </summary>
public sealed class ManualUpdateCheck
{
    private readonly UpdateService _updates;
    private readonly INotificationService _notifications;
    private readonly IUiTextSource _texts;

    public ManualUpdateCheck(UpdateService updates, INotificationService notifications, IUiTextSource texts)
    {
        _updates = updates;
        _notifications = notifications;
        _texts = texts;
    }

    public async Task RunAsync()
    {
        // The check gets the default token, so it cannot be cancelled from here.
        var result = await _updates.CheckAsync(default);
        var text = _texts.Text;
        // A null notice, which only the Cancelled outcome produces, skips the notification
        // entirely.
        if (NoticeFor(result, text) is { } notice)
        {
            _notifications.Show(text["AppTitle"], notice.Message, notice.Kind);
        }
    }

    /// <summary>
    /// The ready and failed messages fill in the version and the error text. Any outcome not listed
    /// throws rather than showing a notice.
    /// </summary>
    public static (string Message, NotificationType Kind)? NoticeFor(CheckResult result, UiText text) => result.Outcome switch
    {
        CheckOutcome.UpToDate => (text["Update_UpToDate"], NotificationType.Information),
        CheckOutcome.ReadyToApply => (text.Format("Update_Ready", result.Version), NotificationType.Success),
        CheckOutcome.Failed => (text.Format("Update_Failed", result.Error), NotificationType.Error),
        CheckOutcome.NotInstalled => (text["Update_NotInstalled"], NotificationType.Warning),
        CheckOutcome.Cancelled => null,
        _ => throw new ArgumentOutOfRangeException(nameof(result), result.Outcome, null)
    };
}
