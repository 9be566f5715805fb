/*
 * One image's job within a run. It tracks upload, server and apply status separately, each with
 * its own attempt counter where one exists, plus the upload URL and its expiry, the next retry
 * time, the result JSON and the last error. It links to its run and to its image.
 */
using System;

namespace Valdazo.Data.Entities;

public class LocalJob {
	public string Id { get; set; } = "";
	public string LocalRunId { get; set; } = "";
	public int ImageId { get; set; }
	public string? ServerJobId { get; set; }
	public LocalUploadStatus UploadStatus { get; set; }
	public LocalServerJobStatus ServerStatus { get; set; }
	public LocalApplyStatus ApplyStatus { get; set; }
	public int UploadAttempts { get; set; }
	public int ApplyAttempts { get; set; }
	public int? ExpiredRetryCount { get; set; }
	public DateTime? NextUploadAttemptAt { get; set; }
	public string? UploadUrl { get; set; }
	public DateTime? UploadUrlExpiresAt { get; set; }
	public string? ResultJson { get; set; }
	public string? LastError { get; set; }
	public DateTime CreatedAt { get; set; }
	public DateTime UpdatedAt { get; set; }

	public LocalRun LocalRun { get; set; } = null!;
	public MediaFile Image { get; set; } = null!;
}
