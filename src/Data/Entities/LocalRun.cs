/*
 * One processing run over a folder: a JSON snapshot of its settings, an optional server-side id,
 * its status and its jobs.
 */
using System;
using System.Collections.Generic;

namespace Valdazo.Data.Entities;

public class LocalRun {
	public string Id { get; set; } = "";
	public int FolderId { get; set; }
	public string? ServerRunId { get; set; }
	public LocalRunStatus Status { get; set; }
	public string SettingsSnapshotJson { get; set; } = "";
	public DateTime CreatedAt { get; set; }
	public DateTime LastActivityAt { get; set; }
	public string? LastError { get; set; }

	public Folder Folder { get; set; } = null!;
	public List<LocalJob> Jobs { get; } = [];
}
