namespace Valdazo.Data.Entities;

/// <summary>
/// Where an upload session stands.
/// </summary>
public enum UploadSessionState
{
    /// <summary>Preparing or uploading.</summary>
    Running = 0,

    /// <summary>Paused; it can be resumed.</summary>
    Paused = 1,

    /// <summary>The app closed while the session was running.</summary>
    Interrupted = 2,

    /// <summary>Queue drained; the summary is waiting to be seen.</summary>
    Finished = 3,
}
