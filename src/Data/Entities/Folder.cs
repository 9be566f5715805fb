/*
 * A catalogued folder: its unique path, scan and open times, an optional last run, and its media
 * files, configuration and runs.
 */
using System;
using System.Collections.Generic;

namespace Valdazo.Data.Entities;

public class Folder {
	public int Id { get; set; }
	public string Path { get; set; } = "";
	public DateTime LastScannedAt { get; set; }
	public DateTime? LastOpenedAt { get; set; }
	public string? LastRunId { get; set; }
	public LocalRun? LastRun { get; set; }

	public List<MediaFile> Files { get; } = [];
	public FolderConfig? Config { get; set; }
	public List<LocalRun> LocalRuns { get; } = [];
}
