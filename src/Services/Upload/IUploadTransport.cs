namespace Valdazo.Services.Upload;

/// <summary>
/// One thing a file's bytes can do on the wire, behind one place.
/// </summary>
/// <remarks>
/// The FTP/FTPS implementation is <see cref="FluentFtpTransport"/>.
/// </remarks>
public interface IUploadTransport : IAsyncDisposable
{
    /// <summary>
    /// Call ConnectAsync before the other operations.
    /// </summary>
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken ct);

    /// <summary>
    /// Creates <paramref name="remoteDir"/> where it is missing and makes it the working directory.
    /// </summary>
    Task EnsureDirectoryAsync(string remoteDir, CancellationToken ct);

    /// <summary>
    /// Uploads one file.
    /// </summary>
    /// <remarks>
    /// Reports running byte totals of this file alone.
    ///
    /// A cancellation surfaces as <see cref="OperationCanceledException"/>.
    /// </remarks>
    Task<UploadResult> UploadAsync(
        string localPath, string remotePath, IProgress<long> progress, CancellationToken ct);

    /// <summary>
    /// Removes a remote file, for example one left after an unconfirmed send.
    /// </summary>
    Task DeleteAsync(string remotePath, CancellationToken ct);

    /// <summary>
    /// The size of the completed remote file, or <c>null</c> when there is none to compare.
    /// </summary>
    Task<long?> GetRemoteSizeAsync(string remotePath, CancellationToken ct);
}
