using Valdazo.Data.Entities;
using Valdazo.Models;

namespace Valdazo.Services.Upload;

/// <summary>Path rules shared by the upload planner.</summary>
public static class UploadPaths
{
	/// <summary>Full path with no trailing separator, so drive roots survive.</summary>
	public static string Normalize(string folderPath) =>
		Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
	/// <summary>The last component, independent of how the stored path was spelled.</summary>
	public static string FolderName(string folderPath) => Path.GetFileName(Normalize(folderPath));

	/// <summary>
	/// First existing ancestor of <paramref name="folderPath"/>, nearest first; null when none exists or
	/// the path cannot be normalised.
	/// </summary>
	public static string? NearestExistingAncestor(string folderPath)
	{
		string normalised;
		try
		{
			// GetFullPath throws on malformed input; those cases yield null instead of escaping to
			// the planner.
			normalised = Normalize(folderPath);
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return null;
		}
		// Walks upward one component at a time, testing the path itself first, so an existing
		// folder returns unchanged.
		for (var candidate = normalised;
			!string.IsNullOrEmpty(candidate);
			candidate = Path.GetDirectoryName(candidate))
			if (Directory.Exists(candidate)) return candidate;
		// Reached after walking up past the root; Path.GetDirectoryName returns null there, which
		// ends the loop.
		return null;
	}
}

/// <summary>What the planner needs from an account.</summary>
public sealed record UploadTarget(
	Guid ConnectionId,
	string AccountKey,
	string DisplayName,
	string Initials,
	string? AccountName,
	UploadProtocol Protocol,
	UploadFormats Formats,
	EditorialAcceptance EditorialPhotos,
	EditorialAcceptance EditorialVideos)
{
    /// <summary>
    /// Copies only the fields the planner reads, so planning does not depend on the rest of the
    /// connection settings.
    /// </summary>
    public static UploadTarget From(EffectiveConnectionSettings s) =>
		new(s.ConnectionId, s.AccountKey, s.DisplayName, s.Initials, s.AccountName, s.Protocol, s.Formats,
			s.EditorialPhotos, s.EditorialVideos);

	/// <summary>
	/// Only photo and video kinds have an editorial setting; any other kind throws rather than
	/// defaulting.
	/// </summary>
	public EditorialAcceptance EditorialFor(MediaKind kind) => kind switch
	{
		MediaKind.Photo => EditorialPhotos,
		MediaKind.Video => EditorialVideos,
		_ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
	};
}

/// <summary>One media file as the planner sees it: display state plus resolved editorial and size.</summary>
public sealed record PlannerFile(
	string FileName,
	FileRowStatus MetadataStatus,
	bool InActiveGeneration,
	bool IsEditorial,
	long? SizeOnDisk,
	string? Fingerprint)
{
	/// <summary>
	/// Editorial status comes from the snapshot flag combined with the folder's config and name,
	/// not the flag alone. The fingerprint covers title, description and keywords only.
	/// </summary>
	public static PlannerFile From(
		MediaFileSnapshot snapshot, JobConfig folderConfig, string folderName, long? sizeOnDisk) =>
		new(snapshot.FileName, MediaStatusMapper.Map(snapshot),
			MediaStatusMapper.IsInActiveGeneration(snapshot),
			EditorialRule.Of(snapshot.IsEditorial, folderConfig, folderName), sizeOnDisk,
			MetadataFingerprint.Compute(snapshot.Title, snapshot.Description, snapshot.Keywords));
}

/// <summary>
/// Everything one planning pass reads for a folder; disabled connections are passed as ids and
/// checked against each target's ConnectionId.
/// </summary>
public sealed record UploadPlanInput(
	string FolderPath,
	IReadOnlyList<PlannerFile> Files,
	IReadOnlyList<UploadTarget> Targets,
	IReadOnlyList<UploadRecord> Records,
	IReadOnlyCollection<UploadExclusion> Exclusions,
	IReadOnlySet<Guid> DisabledConnectionIds);

/// <summary>One connection's state for one file, shown in the planner's ledger slots.</summary>
public sealed record UploadSlot(
	Guid ConnectionId,
	SlotState State,
	SlotReason Reason,
	string? Error,
	DateTime? UploadedAt,
	// True when the current record's success was never confirmed. Advisory only: the slot
	// stays Uploaded, and "send again" becomes offered.
	bool Unconfirmed = false)
{
	/// <summary>
	/// Editable only while queued (not in flight), excluded, waiting for metadata or ready.
	/// Every other state is shown as is.
	/// </summary>
	public bool IsEditable => State is SlotState.Queued
		or SlotState.Excluded or SlotState.WaitingForMetadata or SlotState.Ready;

	/// <summary>
	/// Whether the "send again" action is offered: an uploaded, unconfirmed slot with no reason.
	/// </summary>
	public bool CanSendAgain => State == SlotState.Uploaded && Unconfirmed && Reason == SlotReason.None;
}
