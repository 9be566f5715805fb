using System.Net.Http.Headers;

namespace Valdazo.Services;

/// <summary>
/// PUTs a payload to a presigned storage URL. The client has no base address and no auth
/// handler: the URL itself carries the permission.
/// </summary>
public sealed class R2UploadService : IR2UploadService
{
    private readonly HttpClient _httpClient;

    public R2UploadService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task UploadAsync(Uri presignedUrl, Stream content, string contentType, CancellationToken ct = default)
    {
        // StreamContent over a seekable stream sends a Content-Length; presigned PUTs refuse
        // chunked bodies.
        using var body = new StreamContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var response = await _httpClient.PutAsync(presignedUrl, body, ct);
        // The status code travels on the HttpRequestException, where UploadFailureClassifier reads
        // it (403 = the link expired).
        response.EnsureSuccessStatusCode();
    }
}
