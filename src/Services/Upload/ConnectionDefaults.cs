namespace Valdazo.Services.Upload;

// Defaults for a new server connection: protocol, host, port, transfer mode,
// upload directories, accepted formats, editorial acceptance and timeout.
// They are suggestions the operator can edit.
public sealed record ConnectionDefaults(
    UploadProtocol Protocol,
    string Host,
    int Port,
    bool ActiveMode,
    string PhotoDir,
    string VideoDir,
    UploadFormats Formats,
    bool AcceptsEditorialPhotos,
    bool AcceptsEditorialVideos,
    int TimeoutSeconds)
{
    /// <summary>
    /// The empty host must be filled in by the operator; port 21 and passive mode (ActiveMode
    /// false) are the usual plain FTP settings, and "/" uploads photos and videos to the server
    /// root.
    /// </summary>
    public static ConnectionDefaults CustomServer { get; } = new(
        UploadProtocol.Ftp, "", 21, false, "/", "/",
        UploadFormats.Jpg | UploadFormats.Mp4 | UploadFormats.Mov,
        AcceptsEditorialPhotos: true, AcceptsEditorialVideos: true, TimeoutSeconds: 60);
}
