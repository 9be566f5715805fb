namespace Valdazo.Services.Upload;

/// <summary>
/// The small slice of a connection a form edits.
///
/// Every member is nullable: <c>null</c> means "inherit the preset default",
/// which is what keeps a preset editable in one place. A form overriding only
/// the host for a site reached over a VPN still follows the preset when the
/// preset's own host changes.
/// </summary>
/// <remarks>
/// The members keep their wire names — <c>Host</c>, <c>Formats</c> and the rest.
/// </remarks>
public sealed record StockConnectionOverrides(
    UploadProtocol? Protocol = null,
    string? Host = null,
    int? Port = null,
    bool? ActiveMode = null,
    string? PhotoDir = null,
    string? VideoDir = null,
    UploadFormats? Formats = null,
    bool? AcceptsEditorialPhotos = null,
    bool? AcceptsEditorialVideos = null,
    int? TimeoutSeconds = null);

/// <summary>
/// The outcome of a connection's last test — nothing when it was never tested
/// on this computer.
/// </summary>
public sealed record StockConnectionTest(
    DateTimeOffset At,
    ConnectionTestOutcome Outcome,
    ConnectionTestStep? Step,
    string? Detail);

/// <summary>
/// One stored what-you-send-it-to: the preset it is based on, its label, the
/// account it logs in with, whether it is offered as a destination, the
/// settings it overrides and the result of its last test.
/// </summary>
public sealed record StockConnection
{
	/// <summary>
	/// Stable key for the connection; Name and PresetId can change, so references to a connection
	/// should hold this.
	/// </summary>
	public Guid Id { get; init; }
	public string PresetId { get; init; }
	public string Name { get; init; }
	public string AccountName { get; init; }
	/// <summary>
	/// Only records whether a login is stored; the secret itself never lives in this record.
	/// </summary>
	public bool HasCredentials { get; init; }
    /// <summary>
    /// Defaults to true, so a connection built without setting this is offered as a destination.
    /// </summary>
    public bool ShowInDestinations { get; init; } = true;
    /// <summary>
    /// Defaults to an empty override set, meaning every setting follows the preset until a form
    /// writes one.
    /// </summary>
    public StockConnectionOverrides Overrides { get; init; } = new();
	/// <summary>
	/// Null when the connection was never tested on this computer.
	/// </summary>
	public StockConnectionTest? LastTest { get; init; }
}
