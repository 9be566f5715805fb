namespace Valdazo.Services.Upload;

/// <summary>
/// The upload subsystem's settings root.
/// </summary>
public sealed record UploadSettings
{
	/// <summary>
	/// The range the simultaneous-uploads setting is meant to stay within.
	/// </summary>
	public const int MinSimultaneousUploads = 1;
	/// <summary>
	/// Nothing here clamps SimultaneousUploads; code reading or writing it has to keep it within
	/// these bounds.
	/// </summary>
	public const int MaxSimultaneousUploads = 8;

	/// <summary>Upload targets.</summary>
	public IReadOnlyList<StockConnection> Connections { get; init; } = [];
	/// <summary>
	/// Defaults to false, so new files upload only when the user turns this on.
	/// </summary>
	public bool AutoUploadNewFiles { get; init; }

    /// <summary>
    /// How many destinations a source uploads to at once. An upper bound, not a
    /// rate limiter.
    /// </summary>
    public int SimultaneousUploads { get; init; } = 4;

    /// <summary>Whether the user has dismissed the FTP how-to banner.</summary>
    public bool FtpInfoDismissed { get; init; }
}
