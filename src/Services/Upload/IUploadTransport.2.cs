namespace Valdazo.Services.Upload;

/// <summary>
/// A connection that files are uploaded through.
/// </summary>
public interface IUploadTransport : IAsyncDisposable
{
    /// <summary>
    /// Call ConnectAsync before the other operations.
    /// </summary>
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken ct);
    /// <summary>
    /// Makes sure the remote folder exists before a file is uploaded into it.
    /// </summary>
    Task EnsureDirectoryAsync(string remoteDir, CancellationToken ct);
    /// <summary>
    /// Progress is reported as a count of bytes; pass null to skip it.
    /// </summary>
    Task<UploadResult> UploadAsync(string localPath, string remotePath, IProgress<long>? progress, CancellationToken ct);
    Task DeleteAsync(string remotePath, CancellationToken ct);

    /// <summary>
    /// The size in bytes of the file at a remote path, or null if it is not there.
    /// </summary>
    Task<System.Nullable<long>> GetRemoteSizeAsync(string remotePath, CancellationToken ct);
}
