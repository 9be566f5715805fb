using Valdazo.Data.Entities;

namespace Valdazo.Services.Upload;

/// <summary>
/// One render-ready "account · folder" row of the working sessions list.
/// </summary>
public sealed record TargetProgress(
    Guid ConnectionId,
    /// <summary>
    /// Stable account identity (the provider's account id).
    /// </summary>
    string AccountKey,
    string DisplayName,
    string Initials,
    string? AccountName,
    int Uploaded,
    /// <summary>
    /// Eligible files in the source folder — the denominator.
    /// </summary>
    int Eligible,
    /// <summary>
    /// Files that failed on this target and have not been dismissed.
    /// </summary>
    int Failed);

/// <summary>
/// One account's archive chip — every eligible file already uploaded to that account from any source
/// folder, regardless of which sources they came from.
/// </summary>
public sealed record ArchiveChip(
    Guid ConnectionId,
    string DisplayName,
    string Initials,
    string? AccountName,
    int Uploaded,
    /// <summary>
    /// Eligible files in the union of folders seen in uploads — the denominator.
    /// </summary>
    int Total)
{
    /// <summary>
    /// Complete: uploaded/total with nothing left to do.
    /// </summary>
    public bool IsComplete => Total > 0 && Uploaded >= Total;
}

/// <summary>
/// A Upload, reduced to journal facts only: what its files' manifests say the state is. Three lookups
/// per folder per refresh — one grouped manifest query, one grouped run query, one directory listing —
/// no provider call, no file contents. DISCOVERED is derived in the UI by diffing this against a live
/// Graph page; it never lives here, because it is the only state that needs the network.
///
/// Three states; no listable folders, no per-file scans.
/// </summary>
public sealed record FolderJournalFacts(
    /// <summary>
    /// The folder this row describes, as selected. Its root's folderId + targetConnectionId are the
    /// open-run lookup key. Empty when the app has never persisted this identity for the target.
    /// </summary>
    string FolderPath,
    /// <summary>
    /// Non-null exactly when an Upload is open for this folder — the row's run state.
    /// </summary>
    UploadSessionState? OpenState,
    /// <summary>
    /// Why the open run is paused.
    /// </summary>
    UploadPauseReason? PauseReason,
    /// <summary>
    /// Finish time of the open run's most recent attempt — feeds the daemon's connectivity-resume gate.
    /// </summary>
    DateTime? LastFinishedAt,
    /// <summary>
    /// Failed slots with no Completed and no Dismissed attempt — one failure on a file some other attempt
    /// has since completed is not a thing the user should still see.
    /// </summary>
    IReadOnlySet<FailedSlot> UndismissedFailures,
    /// <summary>
    /// Tracked JSON files present in this folder — what the resume sheet shows, in terms of the action.
    /// </summary>
    int JournalFileCount,
    /// <summary>
    /// Per-account tally from manifests alone. Spans every TargetConnection the user
    /// has a saved folder mapping for, not just the one obtained token. Keyed by
    /// <see cref="TargetProgress.AccountKey"/> — stable provider account id, falling back to
    /// <c>EmailAddress:&lt;normalised-email&gt;</c> when no provider id is known (personal Graph v1
    /// for a managed account, a legacy row not yet re-consented) so two rows for one account
    /// collapse rather than double-counting.
    /// </summary>
    IReadOnlyDictionary<string, AccountJournalCount> ByAccount);

/// <summary>
/// Per-account tally built from manifests alone, one value per key in FolderJournalFacts.ByAccount.
/// Uploaded and Records are separate counts, so a row can have records that are not yet uploaded;
/// nothing here enforces Uploaded &lt;= Records.
/// </summary>
public sealed record AccountJournalCount(int Uploaded, int Records);

/// <summary>
/// Identifies one failed file by account and file name together, so the same file name failing on
/// two accounts gives two slots. As a record struct it compares by value, which lets
/// UndismissedFailures hold each account-and-file pair at most once; a second failure of that file
/// on that account adds nothing to the set. AccountKey uses the same stable key as
/// TargetProgress.AccountKey, so failures for one account reached through two connection rows land
/// on the same slot.
/// </summary>
public readonly record struct FailedSlot(string AccountKey, string FileName);
