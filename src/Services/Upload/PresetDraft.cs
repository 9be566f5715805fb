namespace Valdazo.Services.Upload;

/// <summary>
/// What a visual destination form can edit, and nothing else — the shared edit
/// vocabulary between a preset and a connection.
///
/// <para>
/// It is deliberately not a <see cref="StockConnectionOverrides"/>: that is what
/// a connection <i>writes</i>, while a draft also carries the account and the
/// flags a preset form edits.
/// </para>
/// </summary>
/// <param name="AccountName">
/// The login the host account belongs to.
/// </param>
/// <param name="ShowInDestinations">
/// Whether the destination is offered in the destination list.
/// </param>
/// <param name="Overrides">
/// The settings edit — carried whole so a form edits <i>what the preset lands
/// on</i>, which is what "inherit" means.
/// </param>
/// <param name="HasLogin">
/// Whether there is a login to validate a behaviour against at all; donated
/// credentials are never displayed, so this stands in for a username.
/// </param>
public sealed record PresetDraft(
	string AccountName,
	bool ShowInDestinations,
	StockConnectionOverrides Overrides,
	bool HasLogin);
