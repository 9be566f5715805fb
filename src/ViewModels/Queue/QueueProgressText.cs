using Valdazo.Services;

namespace Valdazo.ViewModels.Queue;

/// <summary>Formats a <see cref="QueueProgress"/> into its user-facing string.</summary>
public static class QueueProgressText
{
    /// <summary>Maps each progress kind to its localized string.</summary>
    public static string Format(QueueProgress progress, UiText text) => progress.Kind switch
    {
        QueueProgressKind.Ready => text["Queue_StatusReady"],
        QueueProgressKind.SelectFolder => text["Queue_StatusSelectFolder"],
        QueueProgressKind.CreatingBackgroundRun => text["Queue_StatusCreatingBackgroundRun"],
        QueueProgressKind.StartedInBackground => text.Plural("Queue_StartedInBackground", ("count", progress.Total)),
        QueueProgressKind.Committing => text["Queue_StatusCommitting"],
        QueueProgressKind.Uploading => text.Format("Queue_StatusUploading", progress.Done, progress.Total),
        QueueProgressKind.Processing => text.Format("Queue_StatusProcessing", progress.Done, progress.Total),
        QueueProgressKind.Saving => text.Format("Queue_StatusSaving", progress.Done, progress.Total),
        QueueProgressKind.Done => text.Format("Queue_StatusDone", progress.Done, progress.Total),
        QueueProgressKind.Failed => text["Queue_StatusFailed"],
        QueueProgressKind.Cancelled => text["Queue_StatusCancelled"],
        QueueProgressKind.Stopped => text["Queue_StatusStopped"],
        _ => text["Queue_StatusReady"]
    };
}
