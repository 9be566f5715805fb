namespace Valdazo.Services.Upload;

/// <summary>
/// How a file's session with the server ended: the server's own confirmation,
/// or the bytes having gone through while the confirmation did
/// not arrive.
/// </summary>
public enum UploadOutcome
{
    /// <summary>The server confirmed the file.</summary>
    Confirmed,

    /// <summary>
    /// Every byte left; no confirmation arrived, so the outcome is unknowable.
    /// </summary>
    SentWithoutConfirmation,
}
