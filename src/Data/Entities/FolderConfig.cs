/*
 * Per-folder settings stored as one JSON string, with at most one per folder.
 */
using System;

namespace Valdazo.Data.Entities;

public class FolderConfig {
	public int Id { get; set; }
	public int FolderId { get; set; }
	public string ConfigJson { get; set; } = "";
	public DateTime UpdatedAt { get; set; }

	public Folder Folder { get; set; } = null!;
}
