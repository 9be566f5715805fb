namespace Valdazo.ViewModels.Queue;

/// <summary>
/// Immutable view of local-queue progress. Formatting — which needs the localized
/// <see cref="UiText"/> — lives in <see cref="QueueProgressText"/>, so the record itself
/// stays a cheap, culture-free value type.
/// </summary>
public sealed record QueueProgress(QueueProgressKind Kind, int Done = 0, int Total = 0)
{
    /// <summary>Shared "ready" instance.</summary>
    public static QueueProgress Ready { get; } = new(QueueProgressKind.Ready);

    /// <summary>
    /// 0–100 for a determinate progress bar, or 0 when the bar should be indeterminate
    /// (no known total yet, or a no-total phase such as reading files).
    /// </summary>
    public double Value => (Kind, Total) switch
    {
        (QueueProgressKind.Uploading or QueueProgressKind.Processing, > 0) => Done * 100.0 / Total,
        (QueueProgressKind.Committing or QueueProgressKind.Saving
            or QueueProgressKind.Done or QueueProgressKind.Failed, _) => 100,
        _ => 0
    };
}
