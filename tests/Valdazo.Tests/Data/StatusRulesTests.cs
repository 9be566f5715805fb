/*
 * Tests MediaStatusMapper on snapshots built from upload, server and apply statuses plus an apply
 * attempt count. One theory covers the row status a file shows. The other covers whether a job
 * still counts as in the active generation.
 */
using Valdazo.Data.Entities;
using Valdazo.Models;
using Valdazo.Services;
using Xunit;
using static Valdazo.Data.Entities.LocalApplyStatus;
using static Valdazo.Data.Entities.LocalServerJobStatus;
using static Valdazo.Data.Entities.LocalUploadStatus;

namespace Valdazo.Tests.Data;

public class StatusRulesTests
{
    /// <summary>
    /// Worked cases: a completed job with its apply pending shows Pending at 1 attempt but Failed
    /// at 3. A failed upload shows Failed even though its apply is still pending.
    /// </summary>
    [Theory]
    [InlineData(Uploaded, Completed, Written, 1, FileRowStatus.Saved)]
    [InlineData(Uploaded, Completed, WrittenDbOnly, 1, FileRowStatus.SavedDbOnly)]
    [InlineData(Uploaded, Completed, LocalApplyStatus.Failed, 1, FileRowStatus.Failed)]
    [InlineData(Uploaded, Completed, LocalApplyStatus.Pending, 3, FileRowStatus.Failed)]
    [InlineData(LocalUploadStatus.Failed, AwaitingUpload, LocalApplyStatus.Pending, 0, FileRowStatus.Failed)]
    [InlineData(LocalUploadStatus.Cancelled, LocalServerJobStatus.Cancelled, LocalApplyStatus.Cancelled, 0, FileRowStatus.Cancelled)]
    [InlineData(Uploaded, LocalServerJobStatus.Processing, LocalApplyStatus.Pending, 0, FileRowStatus.Processing)]
    [InlineData(Uploading, AwaitingUpload, LocalApplyStatus.Pending, 0, FileRowStatus.Uploading)]
    [InlineData(Uploaded, Completed, LocalApplyStatus.Pending, 1, FileRowStatus.Pending)]
    [InlineData(LocalUploadStatus.Pending, AwaitingUpload, LocalApplyStatus.Pending, 0, FileRowStatus.Queued)]
    public void RowStatusFollowsTheJob(LocalUploadStatus upload, LocalServerJobStatus server, LocalApplyStatus apply, int attempts, FileRowStatus expected)
        => Assert.Equal(expected, MediaStatusMapper.Map(Snapshot(upload, server, apply, attempts)));

    /// <summary>
    /// A completed run still counts while its apply is pending at 1 attempt. It stops counting once
    /// the apply fails at 3 attempts or is written. A permanently failed upload never counts, even
    /// in a Creating run.
    /// </summary>
    [Theory]
    [InlineData(LocalRunStatus.Processing, Uploaded, LocalServerJobStatus.Processing, LocalApplyStatus.Pending, 0, true)]
    [InlineData(LocalRunStatus.Completed, Uploaded, Completed, LocalApplyStatus.Pending, 1, true)]
    [InlineData(LocalRunStatus.Completed, Uploaded, Completed, LocalApplyStatus.Failed, 3, false)]
    [InlineData(LocalRunStatus.Processing, Uploaded, Completed, Written, 1, false)]
    [InlineData(LocalRunStatus.Creating, FailedPermanent, AwaitingUpload, LocalApplyStatus.Pending, 0, false)]
    [InlineData(LocalRunStatus.Cancelled, LocalUploadStatus.Cancelled, LocalServerJobStatus.Cancelled, LocalApplyStatus.Cancelled, 0, false)]
    public void AJobIsInFlightUntilItsApplySettles(LocalRunStatus run, LocalUploadStatus upload, LocalServerJobStatus server, LocalApplyStatus apply, int attempts, bool expected)
        => Assert.Equal(expected, MediaStatusMapper.IsInActiveGeneration(Snapshot(upload, server, apply, attempts) with { RunStatus = run }));

    /// <summary>
    /// Only the three statuses and the attempt count vary. Path, name, the job id "job" and run
    /// status Processing are fixed.
    /// </summary>
    private static MediaFileSnapshot Snapshot(LocalUploadStatus upload, LocalServerJobStatus server, LocalApplyStatus apply, int attempts) => new(
        "/p/a.jpg", "a.jpg", false, 1, DateTime.UtcNow, null, null, [], null, attempts, new Dictionary<string, IReadOnlyList<string>>(),
        null, null, null, null, "job", upload, server, apply, null, LocalRunStatus.Processing);
}
