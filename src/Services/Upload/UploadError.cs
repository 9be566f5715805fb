namespace Valdazo.Services.Upload;

/// <summary>A classified terminal failure with the server's reply code when there is one.</summary>
public sealed record UploadError(UploadErrorKind Kind, string? ReplyCode, string Message);
