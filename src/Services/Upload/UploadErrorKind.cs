namespace Valdazo.Services.Upload;

/// <summary>
/// What an upload failure means for the account: a transient error, rejected credentials
/// (never retried), an unreachable server, a permanent problem with this one file, or
/// something unexpected.
/// </summary>
public enum UploadErrorKind { Transient, Authentication, Unreachable, PermanentFile, Unexpected }
