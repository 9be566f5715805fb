using Valdazo.Data.Entities;

namespace Valdazo.Services.Upload;

/// <summary>
/// The folder card's assembled state — pure data.
/// </summary>
public sealed record FolderOverview(
	string FolderPath,
	string Name,
	FolderAttention Attention,
	UploadSessionState? OpenState,
	bool AnyUploading,
	int FilesDone,
	int FilesEligible,
	int StockCount,
	int FailedFiles,
	int RetryableFiles,
	DateTime? LastFinishedAt,
	/// <summary>Every file in the folder — the catalog total when one exists, otherwise every journalled work copy. What the meta line counts.</summary>
	int FileCount,
	IReadOnlyList<TargetProgress> Targets,
	IReadOnlyList<ArchiveChip> Chips)
{
	public bool NeedsAttention => Attention != FolderAttention.None;
}

/// <summary>
/// Assembles a folder's card state from its journal facts and upload plan: one progress row per
/// enabled target that owns work in the folder, and one chip per account that already holds uploads.
/// </summary>
public static class UploadOverviewBuilder
{
	public static FolderOverview Build(FolderJournalFacts facts, UploadPlan plan)
	{
		// A slot counts as failed on a target only while its failure is still undismissed.
		bool HasUndismissedFailure(int targetIndex, FileUploadPlan file) =>
			file.Slots[targetIndex].State == SlotState.Failed
			&& facts.UndismissedFailures.Contains(new FailedSlot(plan.Targets[targetIndex].AccountKey, file.FileName));

		// A file is retryable when any enabled target holds an undismissed failure for it.
		bool FileHasRetryable(FileUploadPlan f) =>
			Enumerable.Range(0, plan.Targets.Count).Any(i => plan.TargetSummaries[i].Enabled && HasUndismissedFailure(i, f));

		// Loop rows: every plan target that is enabled and owns work in this folder, in list order.
		List<TargetProgress> targetRows = [];
		for (int i = 0; i < plan.Targets.Count; i++)
		{
			TargetUploadSummary summary = plan.TargetSummaries[i];
			// Eligible == 0 means the plan can show this target nothing in this folder.
			if (!summary.Enabled || summary.Eligible == 0)
			{
				continue;
			}
			// The plan's list row index is the slot index of the target.
			UploadTarget target = plan.Targets[i];
			// Disabled targets skipped above never get a row, so their failures only reach
			// failedFiles, never a row's count.
			int targetFailedFiles = plan.Files.Count(f => HasUndismissedFailure(i, f));
			targetRows.Add(new TargetProgress(
				target.ConnectionId, target.AccountKey, target.DisplayName, target.Initials, target.AccountName,
				summary.Uploaded, summary.Eligible, targetFailedFiles));
		}

		// Every file the plan says needs work somewhere.
		List<FileUploadPlan> eligiblePlanFiles = plan.Files.Where(f => f.Eligible > 0).ToList();
		// A file is done only when every slot it needs work on is done; a file with 2 of 3 done is
		// not counted.
		int filesDone = eligiblePlanFiles.Count(f => f.Done == f.Eligible);
		// Counted over all plan files, not just eligible ones, so a failure on a file with no
		// remaining work still counts as retryable.
		int retryableFiles = plan.Files.Count(FileHasRetryable);
		// Undismissed failures are FILE-scoped: slots repeat the same name for every target a
		// file failed on, and "one failed file" is what 'failed' must mean.
		int failedFiles = facts.UndismissedFailures.Select(f => f.FileName).Distinct(StringComparer.Ordinal).Count();
		// The session state outranks failures: a Running, Paused or Interrupted folder never shows
		// Failed even with undismissed failures; Failed appears only when no session is open.
		FolderAttention attention = AttentionOf(facts.OpenState, facts.PauseReason, failedFiles);

		return new FolderOverview(
			facts.FolderPath,
			UploadPaths.FolderName(facts.FolderPath),
			attention,
			facts.OpenState,
			plan.TargetSummaries.Any(s => s.Uploading > 0),
			filesDone, eligiblePlanFiles.Count,
			targetRows.Count,
			failedFiles,
			retryableFiles,
			facts.LastFinishedAt,
			// Catalog total when a catalog derived this plan, otherwise the folder's journalled work copies.
			plan.HasCatalogRows ? plan.Files.Count : facts.JournalFileCount,
			targetRows,
			BuildChips(facts, plan));
	}

	private static FolderAttention AttentionOf(UploadSessionState? open, UploadPauseReason? reason, int failedFiles) => open switch
	{
		UploadSessionState.Running => FolderAttention.Running,
		// FolderNotFound is the root cause — it pre-empts the plain pause.
		UploadSessionState.Paused when reason == UploadPauseReason.FolderNotFound => FolderAttention.FolderNotFound,
		UploadSessionState.Paused => FolderAttention.Paused,
		UploadSessionState.Interrupted => FolderAttention.Interrupted,
		_ => failedFiles > 0 ? FolderAttention.Failed : FolderAttention.None
	};

	/// <summary>
	/// One chip per distinct account in the plan that already holds uploads: totals come from the
	/// plan's summary when catalog rows exist, otherwise from the journal counts.
	/// </summary>
	private static List<ArchiveChip> BuildChips(FolderJournalFacts facts, UploadPlan plan)
	{
		List<ArchiveChip> chips = [];
		HashSet<string> seen = new(StringComparer.Ordinal);
		for (int i = 0; i < plan.Targets.Count; i++)
		{
			UploadTarget target = plan.Targets[i];
			// Targets sharing an account produce one chip; only the first target listed for that
			// account supplies the totals.
			if (!seen.Add(target.AccountKey))
			{
				continue;
			}
			int uploaded;
			int eligible;
			if (plan.HasCatalogRows)
			{
				TargetUploadSummary summary = plan.TargetSummaries[i];
				uploaded = summary.Uploaded;
				eligible = summary.Eligible;
			}
			else if (facts.ByAccount.TryGetValue(target.AccountKey, out AccountJournalCount count))
			{
				// No catalog rows: the journal record is the only per-account denominator left.
				uploaded = count.Uploaded;
				eligible = count.Records;
			}
			else
			{
				// No catalog rows and no journal record for the account means there is nothing to
				// show, so no chip.
				continue;
			}
			// A chip marks copies already held, so an account with zero uploads gets none even
			// when it has eligible work.
			if (uploaded > 0)
			{
				chips.Add(new ArchiveChip(
					target.ConnectionId, target.DisplayName, target.Initials, target.AccountName,
					uploaded, eligible));
			}
		}
		return chips;
	}
}
