namespace Valdazo.Services.Upload;

/// <summary>
/// The upload worker's call on a queued file just before it would go out:
/// upload it, settle it without transferring, or let go of it.
/// </summary>
public enum QueuedFileVerdict { Send, Release, Gone }
