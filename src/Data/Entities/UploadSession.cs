/*
 * Records one upload run for a folder: its state, optional pause reason, start and finish times,
 * and selection flag.
 */
using System;

namespace Valdazo.Data.Entities;

public class UploadSession {
	public int Id { get; set; }
	public int UploadFolderId { get; set; }
	public UploadSessionState State { get; set; }
	public UploadPauseReason? PauseReason { get; set; }
	public DateTime StartedAt { get; set; }
	public DateTime? FinishedAt { get; set; }
	public bool IsSelection { get; set; }
}
