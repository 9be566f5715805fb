/*
 * Typed client for a run-based HTTP API that posts to paths relative to the injected HttpClient's
 * base address: init, commit, status, cancel and per-job upload-url. Each method throws
 * HttpRequestException on a non-success status and InvalidOperationException when the body
 * deserializes to null. Callers therefore get either a parsed response or an exception.
 */
using System.Net.Http.Json;
using Valdazo.Models;

namespace Valdazo.Services;

public sealed class GenerationRunApiClient : IGenerationRunApiClient
{
    private readonly HttpClient _httpClient;

    public GenerationRunApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<GenerationRunInitResponse> InitRunAsync(GenerationRunInitRequest request, CancellationToken ct = default)
    {
        var response = await _httpClient.PostAsJsonAsync("runs/init", request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GenerationRunInitResponse>(ct)
            ?? throw new InvalidOperationException("Server returned an empty run init response.");
    }

    public async Task<GenerationRunCommitResponse> CommitRunAsync(string serverRunId, CancellationToken ct = default)
    {
        // Commit, cancel and upload-url requests carry no body; the ids travel only in the path.
        var response = await _httpClient.PostAsync($"runs/{serverRunId}/commit", null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GenerationRunCommitResponse>(ct)
            ?? throw new InvalidOperationException("Server returned an empty run commit response.");
    }

    public async Task<GenerationRunStatusResponse> SyncJobsAsync(string serverRunId, IReadOnlyList<string> serverJobIds, CancellationToken ct = default)
    {
        // The anonymous object serializes with the literal property name job_ids, which
        // camel-casing leaves as it is.
        var body = new { job_ids = serverJobIds };
        var response = await _httpClient.PostAsJsonAsync($"runs/{serverRunId}/status", body, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GenerationRunStatusResponse>(ct)
            ?? throw new InvalidOperationException("Server returned an empty run status response.");
    }

    public async Task<RefreshUploadUrlResponse> RefreshUploadUrlAsync(string serverRunId, string serverJobId, CancellationToken ct = default)
    {
        var response = await _httpClient.PostAsync($"runs/{serverRunId}/jobs/{serverJobId}/upload-url", null, ct);

        // The 409 check runs before EnsureSuccessStatusCode, so callers can tell this case from
        // other failures, which surface as HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            throw new JobAlreadyTerminalException(serverJobId);
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<RefreshUploadUrlResponse>(ct)
            ?? throw new InvalidOperationException("Server returned an empty refresh upload URL response.");
    }

    public async Task<GenerationRunCancelResponse> CancelRunAsync(string serverRunId, CancellationToken ct = default)
    {
        var response = await _httpClient.PostAsync($"runs/{serverRunId}/cancel", null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GenerationRunCancelResponse>(ct)
            ?? throw new InvalidOperationException("Server returned an empty run cancel response.");
    }
}
