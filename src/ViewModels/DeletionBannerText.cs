using Valdazo.Services;

namespace Valdazo.ViewModels;

/// <summary>The account-deletion banner's message: the day the account goes, in the UI language.</summary>
public static class DeletionBannerText
{
    public static string Format(DateTimeOffset? deletionDate, UiText text) =>
        deletionDate is { } date
            ? text.Format("MainShell_DeletionBannerMessage", date.LocalDateTime)
            : "";
}
