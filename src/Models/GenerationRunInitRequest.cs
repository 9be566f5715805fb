/*
 * Request records for starting a generation run: a run id, settings of any object type, and a
 * read-only list of per-file job entries.
 */
using System.Collections.Generic;

namespace Valdazo.Models;

public sealed record GenerationRunInitRequest(
    string ClientRunId,
    object Settings,
    IReadOnlyList<GenerationRunInitJobRequest> Jobs);

/// <summary>
/// One job per file, identified by its own id; IsVideo is a separate flag beside ContentType.
/// </summary>
public sealed record GenerationRunInitJobRequest(
    string ClientJobId,
    string FileName,
    string ContentType,
    bool IsVideo);
