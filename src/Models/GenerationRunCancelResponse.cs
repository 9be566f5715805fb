/*
 * Immutable record pairing a server run identifier with a status string.
 */
namespace Valdazo.Models;

public sealed record GenerationRunCancelResponse(string ServerRunId, string Status);
