namespace Valdazo.Services.Upload;

/// <summary>
/// What the transport says actually happened to a file's bytes.
/// </summary>
public readonly record struct UploadResult(UploadOutcome Outcome, long SentLength);
