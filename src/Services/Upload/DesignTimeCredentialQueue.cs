using Microsoft.Extensions.Logging.Abstractions;

namespace Valdazo.Services.Upload;

/// <summary>A credential queue with nowhere to keep credentials, for the screen builder and its tests.</summary>
public static class DesignTimeCredentialQueue
{
    /// <summary>The queue the design-time context inspects before any loading has happened.</summary>
    public static StockCredentialQueue Create(StockConnectionStore store) =>
        new(store, new NoCredentials(), NullLogger<StockCredentialQueue>.Instance);

    /// <summary>
    /// Every lookup finds nothing and every write is dropped, so each connection reads as having no
    /// stored login.
    /// </summary>
    sealed class NoCredentials : IStockCredentialStore
    {
        public Task<StockCredentials?> GetAsync(System.Guid connectionId, CancellationToken ct = default) =>
            Task.FromResult<StockCredentials?>(null);

        public Task SetAsync(System.Guid connectionId, StockCredentials credentials, CancellationToken ct = default) =>
            Task.CompletedTask;

        public Task RemoveAsync(System.Guid connectionId, CancellationToken ct = default) => Task.CompletedTask;
    }
}
