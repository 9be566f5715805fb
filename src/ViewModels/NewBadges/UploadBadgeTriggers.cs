/*
 * Marks upload badges as seen whenever the shell shows them. Watch evaluates once right away, then
 * again each time the current page, the queue's upload stage or its image directory flag changes.
 */
namespace Valdazo.ViewModels.NewBadges;

internal static class UploadBadgeTriggers
{
    public static void Watch(MainShellViewModel shell, NewBadgesViewModel badges)
    {
        Evaluate(shell, badges);

        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainShellViewModel.CurrentPage))
                Evaluate(shell, badges);
        };

        shell.Queue.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(QueueViewModel.IsUploadStage) or nameof(QueueViewModel.HasImageDirectory))
                Evaluate(shell, badges);
        };
    }

    private static void Evaluate(MainShellViewModel shell, NewBadgesViewModel badges)
    {
        // Queue wins if both selection flags are set, and any other page maps to Other, which
        // shows no badges.
        foreach (var badge in UploadBadgeRules.Shown(shell.IsQueueSelected ? ShellPage.Queue : shell.IsUploadsSelected ? ShellPage.Uploads : ShellPage.Other, shell.Queue.HasImageDirectory, shell.Queue.IsUploadStage))
            badges.MarkSeen(badge);
    }
}
