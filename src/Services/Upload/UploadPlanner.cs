using System;
using System.Collections.Generic;
using System.Linq;
using Valdazo.Data.Entities;
using Valdazo.Models;

namespace Valdazo.Services.Upload;

/// <summary>
/// Pure state machine of the upload grid. Given one folder's files, its upload records and its
/// exclusions it yields the verdict of every (file × target) pair, the per-target headers and the
/// folder-level state. No IO, no Avalonia.
/// </summary>
public static class UploadPlanner
{
    public static UploadPlan Plan(UploadPlanInput input)
    {
        // One record per identity.
        var recordsByIdentity = new Dictionary<(string AccountKey, string FileName), UploadRecord>();

        foreach (var record in input.Records)
        {
            // TryAdd keeps the first record seen for an identity, so any later duplicate for the
            // same account and file name is ignored and the order of input.Records decides which
            // one wins.
            recordsByIdentity.TryAdd((record.AccountKey, record.FileName), record);
        }

        // Exclusions only ever mean "don't upload this file to that stock".
        var exclusions = new HashSet<(string AccountKey, string FileName)>();

        foreach (var exclusion in input.Exclusions)
        {
            exclusions.Add((exclusion.AccountKey, exclusion.FileName));
        }

        // The lookup is built from every record, not from the identity dictionary, so a duplicate
        // that TryAdd dropped still counts towards change detection and stocks-with-uploads.
        var uploadedByFileName = input.Records
            .Where(r => r.State == UploadRecordState.Uploaded)
            .ToLookup(r => r.FileName, StringComparer.Ordinal);

        // An account hidden from the grid must not block the folder: its column doesn't count
        // towards file states.
        var enabledByTarget = input.Targets.Select(t => !input.DisabledConnectionIds.Contains(t.ConnectionId)).ToList();

        // Dot-files never surface as rows.
        var visibleFiles = input.Files.Where(f => !f.FileName.StartsWith('.')).ToList();

        var filePlans = new List<FileUploadPlan>(visibleFiles.Count);

        foreach (var file in visibleFiles)
        {
            var slots = new List<UploadSlot>(input.Targets.Count);

            foreach (var target in input.Targets)
            {
                slots.Add(BuildSlot(file, target, recordsByIdentity, exclusions, input.DisabledConnectionIds));
            }

            var uploadedRecords = uploadedByFileName[file.FileName].ToList();

            // HasReady and the counts only consider enabled accounts: a state that lives on a
            // hidden column must not light up anything.
            filePlans.Add(BuildFilePlan(file, slots, enabledByTarget, uploadedRecords));
        }

        var summaries = new List<TargetUploadSummary>(input.Targets.Count);

        for (var index = 0; index < input.Targets.Count; index++)
        {
            // Each summary takes the slot at the same index from every file, which relies on every
            // file having one slot per target in target order.
            var slots = filePlans.Select(f => f.Slots[index]).ToList();
            summaries.Add(Summarize(input.Targets[index], enabledByTarget[index], slots));
        }

        var readyFiles = filePlans.Count(f => f.HasReady);

        var activeGenerationCount = visibleFiles.Count(f => f.InActiveGeneration);

        var missingMetadata = filePlans.Count(f => f.MetadataStatus != FileRowStatus.Saved);

        return new UploadPlan(
            input.FolderPath,
            input.Targets,
            filePlans,
            summaries,
            readyFiles,
            activeGenerationCount,
            missingMetadata,
            input.Files.Count > 0);
    }

    private static UploadSlot BuildSlot(
        PlannerFile file,
        UploadTarget target,
        Dictionary<(string AccountKey, string FileName), UploadRecord> records,
        HashSet<(string AccountKey, string FileName)> exclusions,
        IReadOnlySet<Guid> disabled)
    {
        // Records and exclusions are keyed by account key, but the disabled check uses the
        // connection id, so two targets sharing an account key see the same record and exclusion.
        var identity = (target.AccountKey, file.FileName);
        var record = records.GetValueOrDefault(identity);

        // A file already in a stock's library stays visible for that stock, whatever the
        // account is doing right now: recorded uploaded/uploading state wins over any
        // "not applicable", "disabled" or "excluded" verdict, which would otherwise hide the
        // fact that it's already uploaded there.
        switch (record?.State)
        {
            case UploadRecordState.Uploading:
                return Slot(SlotState.Uploading);

            case UploadRecordState.Uploaded:
                // The reason is filled in even for Uploaded, so a file that is now refused by
                // format or editorial rules still shows why while keeping its uploaded state.
                return Slot(
                    SlotState.Uploaded,
                    NotApplicableReason(file, target),
                    uploadedAt: record.UploadedAt,
                    unconfirmed: record.Unconfirmed);
        }

        // Applicability is checked before the record, exclusion and disabled checks, so a refused
        // format or editorial file shows NotApplicable even when a queued or failed record exists.
        var notApplicable = NotApplicableReason(file, target);

        if (notApplicable != SlotReason.None)
        {
            return Slot(SlotState.NotApplicable, notApplicable);
        }

        // The record survives account changes. A previously queued or failed file stays
        // visible even if the account was toggled off or excluded afterwards: hiding it
        // would make an exclusion delete history instead of only stopping future uploads.
        if (record is not null)
        {
            // Any record state other than Uploading, Uploaded or Failed ends up as Queued, still
            // carrying the metadata reason so the row shows what blocks sending.
            return record.State == UploadRecordState.Failed
                ? Slot(SlotState.Failed, error: record.LastError)
                : Slot(SlotState.Queued, MetadataReason(file));
        }

        if (exclusions.Contains(identity))
        {
            return Slot(SlotState.Excluded);
        }

        // "Disabling = hide from the table, don't upload": a disabled account never
        // plans a file that has no record yet. Checked after exclusion so a per-file deselection
        // is still shown as Excluded on re-enable.
        if (disabled.Contains(target.ConnectionId))
        {
            return Slot(SlotState.Disabled);
        }

        var blockedByMetadata = MetadataReason(file);

        return blockedByMetadata is not SlotReason.None
            ? Slot(SlotState.WaitingForMetadata, blockedByMetadata)
            : Slot(SlotState.Ready);

        UploadSlot Slot(
            SlotState state,
            SlotReason reason = SlotReason.None,
            string? error = null,
            DateTime? uploadedAt = null,
            bool unconfirmed = false) =>
            new(target.ConnectionId, state, reason, error, uploadedAt, unconfirmed);
    }

    /// <summary>Why one stock refuses one file, <c>None</c> if it would accept it.</summary>
    private static SlotReason NotApplicableReason(PlannerFile file, UploadTarget target)
    {
        if (!target.Formats.Accepts(file.FileName))
        {
            return SlotReason.FormatNotAccepted;
        }

        if (!file.IsEditorial)
        {
            return SlotReason.None;
        }

        // EditorialAcceptanceRule turns the account's editorial setting into a verdict.
        var acceptance = target.EditorialFor(UploadFormatsExtensions.KindOf(file.FileName)!.Value);

        if (EditorialAcceptanceRule.LetsThrough(acceptance))
        {
            return SlotReason.None;
        }

        // "Turned off" is the user's own setting, anything else is the stock's rule we can't
        // fix from here.
        return acceptance == EditorialAcceptance.TurnedOffByUser
            ? SlotReason.EditorialTurnedOff
            : SlotReason.EditorialNotAcceptedByStock;
    }

    /// <summary>
    /// SavedDbOnly is named separately so the row can say the metadata exists but is not written
    /// into the file yet; every other unsendable status is a plain wait.
    /// </summary>
    private static SlotReason MetadataReason(PlannerFile file) => file.MetadataStatus switch
    {
        var s when QueuedFileRule.IsSendable(s) => SlotReason.None,
        FileRowStatus.SavedDbOnly => SlotReason.MetadataNotEmbedded,
        _ => SlotReason.WaitingForMetadata,
    };

    private static FileUploadPlan BuildFilePlan(
        PlannerFile file,
        List<UploadSlot> slots,
        List<bool> enabledByTarget,
        List<UploadRecord> uploadedRecords)
    {
        var done = 0;
        var total = 0;
        var hasReady = false;

        // Slots and enabledByTarget share the order of input.Targets, so the same index always
        // refers to the same account.
        for (var index = 0; index < slots.Count; index++)
        {
            if (!enabledByTarget[index])
            {
                continue;
            }

            var state = slots[index].State;

            // NotApplicable and Excluded are left out of the total, so a file refused by one of
            // three enabled stocks and uploaded to the other two reads 2 of 2 done.
            if (state is not (SlotState.NotApplicable or SlotState.Excluded))
            {
                total++;

                if (state == SlotState.Uploaded)
                {
                    done++;
                }
            }

            if (state == SlotState.Ready)
            {
                hasReady = true;
            }
        }

        // Changed and stocksWithUploads come from every uploaded record for the file name,
        // including those of disabled accounts or accounts no longer among the targets.
        var changed = uploadedRecords.Any(r => IsChanged(file, r));
        var stocksWithUploads = uploadedRecords.Select(r => r.AccountKey).Distinct(StringComparer.Ordinal).Count();

        return new FileUploadPlan(
            file.FileName,
            slots,
            done,
            total,
            hasReady,
            changed,
            stocksWithUploads,
            file.MetadataStatus);
    }

    /// <summary>Heuristic only: size or sidecar fingerprint moved since the upload.</summary>
    private static bool IsChanged(PlannerFile file, UploadRecord record) =>
        (record.UploadedFileSize is { } uploaded && file.SizeOnDisk is { } onDisk && uploaded != onDisk)
        || (!string.IsNullOrEmpty(record.MetadataFingerprint) && !string.Equals(
            record.MetadataFingerprint, file.Fingerprint, StringComparison.Ordinal));

    private static TargetUploadSummary Summarize(UploadTarget target, bool enabled, List<UploadSlot> slots)
    {
        return new(
            target.ConnectionId,
            enabled,
            Count(SlotState.Uploaded),
            slots.Count(s => s.State is not (SlotState.NotApplicable or SlotState.Excluded)),
            Count(SlotState.Queued),
            Count(SlotState.Uploading),
            Count(SlotState.Failed),
            Count(SlotState.WaitingForMetadata),
            Count(SlotState.Ready),
            Count(SlotState.NotApplicable),
            CountReason(SlotReason.EditorialNotAcceptedByStock),
            CountReason(SlotReason.EditorialTurnedOff));

        int Count(SlotState state) => slots.Count(s => s.State == state);

        int CountReason(SlotReason reason) =>
            slots.Count(s => s.State == SlotState.NotApplicable && s.Reason == reason);
    }
}
