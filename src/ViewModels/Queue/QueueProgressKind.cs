namespace Valdazo.ViewModels.Queue;

/// <summary>
/// What the Queue page's progress area currently represents. Decided on this thread
/// by <c>QueueViewModel.Start()</c>; the fields that none of these kinds use are left empty.
/// </summary>
public enum QueueProgressKind
{
    /// <summary>Nothing is running and nothing has finished yet.</summary>
    Ready,

    /// <summary>Nothing is running, backgrounds or otherwise, and a folder must be chosen.</summary>
    SelectFolder,

    /// <summary>The button was just pressed and the background run is not created yet.</summary>
    CreatingBackgroundRun,

    /// <summary>The background run was created and detached work may still be running.</summary>
    StartedInBackground,

    /// <summary>Rows are being persisted as queued before any network work starts.</summary>
    Committing,

    /// <summary>Files are being uploaded to destinations.</summary>
    Uploading,

    /// <summary>Files were uploaded and the remote service is processing them.</summary>
    Processing,

    /// <summary>Per-destination results are being written back into the database.</summary>
    Saving,

    /// <summary>All rows were handled and no exception ended the run.</summary>
    Done,

    /// <summary>A real exception ended the run.</summary>
    Failed,

    /// <summary>Cancellation arrived before any destination finished.</summary>
    Cancelled,

    /// <summary>Cancellation arrived after at least one result had finished; successes are kept.</summary>
    Stopped,
}
