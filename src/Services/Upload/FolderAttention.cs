namespace Valdazo.Services.Upload;

/// <summary>
/// What a folder's uploading has to say to its owner as a whole.
/// </summary>
public enum FolderAttention { None, Running, Paused, FolderNotFound, Interrupted, Failed }
