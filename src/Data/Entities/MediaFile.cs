/*
 * Holds one file found in a folder: its relative path, size and last write time identify it, while
 * nullable fields hold EXIF and descriptive metadata, with keywords and categories kept as JSON
 * strings.
 */
using System;
using System.Collections.Generic;

namespace Valdazo.Data.Entities;

public class MediaFile {
	public int Id { get; set; }
	public int FolderId { get; set; }
	public string RelativePath { get; set; } = "";
	public long FileSize { get; set; }
	public DateTime LastWriteTimeUtc { get; set; }
	public bool IsVideo { get; set; }
	public DateTime? ExifReadAt { get; set; }
	public string? ExifJson { get; set; }
	public string? Title { get; set; }
	public string? Description { get; set; }
	public string? KeywordsJson { get; set; }
	public string? CategoriesJson { get; set; }
	public bool? IsEditorial { get; set; }
	public string? Country { get; set; }
	public string? City { get; set; }
	public string? ShootingDate { get; set; }

	public Folder Folder { get; set; } = null!;

	/// <summary>
	/// Jobs is getter-only and starts empty, so callers add to it rather than replace it.
	/// </summary>
	public List<LocalJob> Jobs { get; } = [];
	public string? CurrentJobId { get; set; }
	public LocalJob? CurrentJob { get; set; }
}
