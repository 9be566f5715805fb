/*
 * Tracks the upload state of one file, with attempt count, last error, timestamps, uploaded size
 * and metadata fingerprint.
 */
using System;

namespace Valdazo.Data.Entities;

/// <summary>
/// Запись о загрузке файла на аккаунт, идентифицируемый ConnectionId.
/// </summary>
public class UploadRecord {
	public int Id { get; set; }
	public int UploadFolderId { get; set; }
	public Guid ConnectionId { get; set; }
	public string AccountKey { get; set; } = "";
	public string FileName { get; set; } = "";
	/// <summary>
	/// SessionId is nullable, so a record may exist without any UploadSession.
	/// </summary>
	public int? SessionId { get; set; }
	public UploadRecordState State { get; set; }
	public int Attempts { get; set; }
	public string? LastError { get; set; }
	public DateTime? UploadedAt { get; set; }
	public long? UploadedFileSize { get; set; }
	public string? MetadataFingerprint { get; set; }
	public DateTime UpdatedAt { get; set; }
	public DateTime? FailedAt { get; set; }
	public bool Unconfirmed { get; set; }
}
