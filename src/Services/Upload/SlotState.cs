namespace Valdazo.Services.Upload;

/// <summary>
/// One slot's state for a file.
/// </summary>
public enum SlotState { NotApplicable, Uploaded, Uploading, Queued, Failed, Excluded, Disabled, WaitingForMetadata, Ready }
