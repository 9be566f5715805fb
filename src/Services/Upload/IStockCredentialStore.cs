namespace Valdazo.Services.Upload;

/// <summary>
/// Per-connection secrets, kept apart from the settings document.
/// </summary>
public interface IStockCredentialStore
{
    /// <summary>
    /// Returns null when nothing is stored for the connection.
    /// </summary>
    Task<StockCredentials?> GetAsync(Guid connectionId, CancellationToken ct = default);
    Task SetAsync(Guid connectionId, StockCredentials credentials, CancellationToken ct = default);
    Task RemoveAsync(Guid connectionId, CancellationToken ct = default);
}
