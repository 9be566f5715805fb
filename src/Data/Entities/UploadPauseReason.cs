namespace Valdazo.Data.Entities;

/// <summary>
/// Why a session is paused.
/// </summary>
public enum UploadPauseReason
{
    /// <summary>Deliberate, with queued files to carry on with.</summary>
    User = 0,

    /// <summary>Its folder could no longer be found.</summary>
    FolderNotFound = 1,
}
