/*
 * Immutable per-job status: client and server ids, status text, optional result or error.
 */
namespace Valdazo.Models;

public sealed record GenerationJobStatusResponse(
    string ClientJobId,
    string ServerJobId,
    string Status,
    GeneratedMetadataResult? Result,
    object? Error);
