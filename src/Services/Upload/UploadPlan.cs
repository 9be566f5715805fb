/*
 * Immutable records that carry a computed upload plan for one folder: each file's per-connection
 * slots with counts, per-connection tallies of slot outcomes, and folder-wide totals.
 */
using Valdazo.Models;

namespace Valdazo.Services.Upload;

public sealed record FileUploadPlan(
    string FileName,
    IReadOnlyList<UploadSlot> Slots,
    int Done,
    int Eligible,
    bool HasReady,
    bool ChangedAfterUpload,
    int UploadedAccountCount,
    FileRowStatus MetadataStatus)
{
    /// <summary>
    /// True when any one connection's slot for this file is Failed; an empty slot list gives false.
    /// </summary>
    public bool HasFailedSlot => Slots.Any(s => s.State == SlotState.Failed);
}

/// <summary>
/// Per-connection counters across the plan's files, one counter per slot outcome, with editorial
/// not-applicable cases held in their own counters.
/// </summary>
public sealed record TargetUploadSummary(
    Guid ConnectionId,
    bool Enabled,
    int Uploaded,
    int Eligible,
    int Queued,
    int Uploading,
    int Failed,
    int WaitingForMetadata,
    int Ready,
    int NotApplicable,
    int NotApplicableEditorialByStock,
    int NotApplicableEditorialTurnedOff);

/// <summary>Снимок «что будет загружено» для текущей папки.</summary>
public sealed record UploadPlan(
    string FolderPath,
    IReadOnlyList<UploadTarget> Targets,
    IReadOnlyList<FileUploadPlan> Files,
    IReadOnlyList<TargetUploadSummary> TargetSummaries,
    int ReadyFileCount,
    int DescribingCount,
    int NoMetadataCount,
    bool HasCatalogRows)
{
    /// <summary>
    /// Plan with no targets, files or summaries and every count zero; the folder path is kept
    /// exactly as passed, not normalised.
    /// </summary>
    public static UploadPlan Empty(string folderPath) => new(
        folderPath, [], [], [],
        ReadyFileCount: 0, DescribingCount: 0, NoMetadataCount: 0, HasCatalogRows: false);
}
