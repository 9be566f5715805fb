/*
 * Immutable response records for a generation run's init, commit, status and upload-URL refresh
 * replies; init links each client job id to a server job id and an expiring upload URL.
 */
using System;
using System.Collections.Generic;

namespace Valdazo.Models;

public sealed record GenerationRunInitResponse(
    string ServerRunId,
    string Status,
    IReadOnlyList<GenerationRunInitJobResponse> Jobs);

public sealed record GenerationRunInitJobResponse(
    string ClientJobId,
    string ServerJobId,
    string R2Key,
    string UploadUrl,
    DateTime UploadUrlExpiresAt);

public sealed record GenerationRunCommitResponse(
    string ServerRunId,
    string Status);

/// <summary>
/// Balance may be null; each job reuses the per-job status record.
/// </summary>
public sealed record GenerationRunStatusResponse(
    string ServerRunId,
    string Status,
    int? Balance,
    DateTime ServerTime,
    IReadOnlyList<GenerationJobStatusResponse> Jobs);

public sealed record RefreshUploadUrlResponse(
    string UploadUrl,
    DateTime UploadUrlExpiresAt);
