namespace Valdazo.Services;

/// <summary>
/// Uploads a prepared payload's bytes to the presigned URL returned by the server. The
/// Content-Type sent here must match the one the URL was issued for.
/// </summary>
public interface IR2UploadService
{
    /// <summary>
    /// contentType must be the exact type the URL was issued for, or the upload can be refused.
    /// </summary>
    Task UploadAsync(Uri presignedUrl, Stream content, string contentType, CancellationToken ct = default);
}
