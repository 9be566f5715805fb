namespace Valdazo.Services.Upload;

/// <summary>What changing a folder's path did.</summary>
public enum RelinkResult { Relinked, NoHistory, SamePath, TargetMissing, TargetHasHistory, Busy, NoMatchingFiles }
