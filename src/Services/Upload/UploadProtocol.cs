namespace Valdazo.Services.Upload;

/// <summary>The transfer protocol a destination uses.</summary>
public enum UploadProtocol
{
    /// <summary>
    /// Ftp is the first member, so it is the default protocol.
    /// </summary>
    Ftp,
    Ftps,
    Sftp,
}
