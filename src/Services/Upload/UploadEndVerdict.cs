namespace Valdazo.Services.Upload;

/// <summary>
/// What one finished transfer makes of a usable transport.
/// </summary>
internal enum UploadEndVerdict { Confirmed, SentWithoutConfirmation, NegativeReply, Failed, Rethrow }
