using Valdazo.Data.Entities;

namespace Valdazo.Models;

/// <summary>
/// One catalogued file as the views and exports see it: its stored content plus the statuses of its
/// current job and run (null when it has no job).
/// </summary>
public sealed record MediaFileSnapshot(
    string FilePath,
    string FileName,
    bool IsVideo,
    long FileSize,
    DateTime LastWriteTimeUtc,
    string? Title,
    string? Description,
    IReadOnlyList<string> Keywords,
    MediaExifInfo? Exif,
    int ApplyAttempts,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Categories,
    bool? IsEditorial,
    string? Country,
    string? City,
    string? ShootingDate,
    string? CurrentJobId,
    LocalUploadStatus? UploadStatus,
    LocalServerJobStatus? ServerStatus,
    LocalApplyStatus? ApplyStatus,
    string? JobError,
    LocalRunStatus? RunStatus);
