namespace Valdazo.Services.Upload;

/// <summary>
/// How one transfer ended.
/// </summary>
internal enum UploadEnding { Succeeded, Failed, Threw, Faulted }
