namespace Valdazo.ViewModels.Upload;

/// <summary>
/// How a destination's status row is drawn. Down, Not Uploaded and Ready to set
/// title and keywords deliberately share <see cref="NotUploaded"/>, which draws
/// as an amber ring; the colour key lists those three and Deleted as one entry
/// for that reason.
/// </summary>
public enum DestinationStatusKind
{
    /// <summary>
    /// Off is the first member and the default value.
    /// </summary>
    Off,
    Stopped,
    Paused,
    Uploading,
    Queued,
    WaitingForMetadata,
    /// <summary>
    /// One kind stands for three different states, so telling them apart needs data beyond this
    /// enum.
    /// </summary>
    NotUploaded,
    SkippedEditorialByStock,
    SkippedEditorialTurnedOff,
    NoFiles,
    SomeFailed,
    Done,
}
