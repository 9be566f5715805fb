using Valdazo.Data.Entities;
using Valdazo.Models;

namespace Valdazo.Services;

public static class MediaStatusMapper
{
    public static bool HasContent(MediaFileSnapshot snapshot)
        => !string.IsNullOrEmpty(snapshot.Title) ||
           !string.IsNullOrEmpty(snapshot.Description) ||
           snapshot.Keywords.Count > 0;

    /// <summary>
    /// Folds upload, server and save state into one row status; the first matching rule wins, so
    /// order matters.
    /// </summary>
    public static FileRowStatus Map(MediaFileSnapshot snapshot)
    {
        return Map(snapshot, HasContent(snapshot));
    }

    public static FileRowStatus Map(MediaFileSnapshot snapshot, bool hasContent)
    {
        // A finished local save outranks any older failure or server state.
        if (snapshot.ApplyStatus == LocalApplyStatus.Written)
            return FileRowStatus.Saved;
        if (snapshot.ApplyStatus == LocalApplyStatus.WrittenDbOnly)
            return FileRowStatus.SavedDbOnly;
        // A superseded save shows the content still held, or queued if there is none.
        if (snapshot.ApplyStatus == LocalApplyStatus.Superseded)
            return hasContent ? FileRowStatus.Saved : FileRowStatus.Queued;
        // Any failure, including saves that have used up their attempts, outranks cancelled and
        // in-progress states.
        if (snapshot.UploadStatus is LocalUploadStatus.Failed or
               LocalUploadStatus.FailedPermanent ||
            snapshot.ServerStatus == LocalServerJobStatus.Failed ||
            snapshot.ApplyStatus == LocalApplyStatus.Failed ||
            (snapshot.ApplyStatus is { } deadStatus &&
             LocalApplyStatuses.IsGivenUp(deadStatus, snapshot.ApplyAttempts)))
        {
            return FileRowStatus.Failed;
        }
        if (snapshot.ServerStatus == LocalServerJobStatus.Cancelled)
            return FileRowStatus.Cancelled;
        if (snapshot.ServerStatus is LocalServerJobStatus.Processing)
        {
            return FileRowStatus.Processing;
        }
        if (snapshot.UploadStatus == LocalUploadStatus.Uploading)
            return FileRowStatus.Uploading;
        if (snapshot.UploadStatus == LocalUploadStatus.Uploaded ||
            snapshot.ServerStatus == LocalServerJobStatus.Pending)
        {
            return FileRowStatus.Pending;
        }
        // A job id with no further state means the file is waiting to start.
        if (snapshot.CurrentJobId is not null)
            return FileRowStatus.Queued;
        // With no job, the row reflects only whether generated content exists.
        return hasContent ? FileRowStatus.Saved : FileRowStatus.Queued;
    }

    /// <summary>
    /// True when this file has a generation genuinely in flight - the single
    /// source of truth shared by "can it be deleted" and "may its keywords be
    /// replaced" so the two rules can never disagree.
    ///
    /// Two branches, deliberately:
    /// 1. A job that FINISHED on the server (Completed) whose local apply has
    ///    not yet settled is "client still reconciling".
    /// 2. Otherwise: the local run is mid-lifecycle, the apply has not
    ///    settled, the server has not already given up on the file, and the
    ///    upload has not failed permanently.
    /// </summary>
    public static bool IsJobInFlight(
        LocalRunStatus? run,
        LocalUploadStatus? upload,
        LocalServerJobStatus? server,
        LocalApplyStatus? apply,
        int applyAttempts)
    {
        // Once the server has completed the job, an INTERRUPTED apply counts
        // as still in flight: a stopped app is not a broken file.
        if (server == LocalServerJobStatus.Completed &&
            apply is not null &&
            !LocalApplyStatuses.IsSettled(apply.Value, applyAttempts))
        {
            return true;
        }
        // The pattern binds before &&, so the conditions below apply to every run status listed.
        return run is
                   LocalRunStatus.Creating or
                   LocalRunStatus.AwaitingUpload or
                   LocalRunStatus.Committing or
                   LocalRunStatus.Processing or
                   LocalRunStatus.Completed &&
               !(apply is not null &&
                 LocalApplyStatuses.IsSettled(
                     apply.Value,
                     applyAttempts)) &&
               server is not
                   (LocalServerJobStatus.Failed or
                   LocalServerJobStatus.Cancelled) &&
               upload != LocalUploadStatus.FailedPermanent;
    }

    /// <summary>
    /// A file counts as generating only while it has a current job and that job is in flight.
    /// </summary>
    public static bool IsInActiveGeneration(MediaFileSnapshot snapshot)
    {
        return snapshot.CurrentJobId is not null &&
               IsJobInFlight(
                   snapshot.RunStatus,
                   snapshot.UploadStatus,
                   snapshot.ServerStatus,
                   snapshot.ApplyStatus,
                   snapshot.ApplyAttempts);
    }
}
