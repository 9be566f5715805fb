/*
 * Client calls for one generation run: start it, commit it, sync the status of the named jobs,
 * cancel it, or get a fresh upload URL for one job. Each call except the first takes the server's
 * run id.
 */
using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>The per-batch generation run protocol.</summary>
public interface IGenerationRunApiClient
{
    Task<GenerationRunInitResponse> InitRunAsync(GenerationRunInitRequest request, CancellationToken ct = default);
    Task<GenerationRunCommitResponse> CommitRunAsync(string serverRunId, CancellationToken ct = default);
    Task<GenerationRunStatusResponse> SyncJobsAsync(string serverRunId, IReadOnlyList<string> serverJobIds, CancellationToken ct = default);
    Task<GenerationRunCancelResponse> CancelRunAsync(string serverRunId, CancellationToken ct = default);
    Task<RefreshUploadUrlResponse> RefreshUploadUrlAsync(string serverRunId, string serverJobId, CancellationToken ct = default);
}
