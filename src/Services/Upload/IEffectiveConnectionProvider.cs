namespace Valdazo.Services.Upload;

/// <summary>
/// Supplies a connection ready for use: its settings with the password placed in.
/// </summary>
public interface IEffectiveConnectionProvider
{
    /// <summary>
    /// Puts the password into the settings before they are handed over.
    /// </summary>
    Task<EffectiveConnectionSettings> ResolveAsync(Guid connectionId, CancellationToken ct = default);

    /// <summary>
    /// The connections files can be uploaded to.
    /// </summary>
    Task<IReadOnlyList<EffectiveConnectionSettings>> GetDestinationsAsync(CancellationToken ct = default);

    /// <summary>
    /// Whether the connection list could not be read, leaving it empty because the
    /// answer is unknown rather than because there are no connections.
    /// </summary>
    bool SettingsLoadFailed { get; }
}
