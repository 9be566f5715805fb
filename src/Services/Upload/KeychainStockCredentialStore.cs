/*
 * Keeps all stock credentials in memory as one map keyed by connection id, read from the blob
 * storage on first access and reused after that. Every public call waits on the gate, loads the
 * map if needed, and works on it. A change builds a new dictionary, saves the whole of it, and
 * replaces the cached map only once the save succeeds. A failed save therefore leaves the cache
 * matching what storage last held.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Upload;

/// <summary>
/// Every stock connection's credentials, kept as one map in a single item
/// of the system's secret storage.
/// </summary>
/// <remarks>
/// Access within the process is serialized by one gate; each change writes
/// the whole map.
/// </remarks>
public sealed class KeychainStockCredentialStore : IStockCredentialStore
{
    private readonly ISecretBlobStorage _storage;
    private readonly ILogger<KeychainStockCredentialStore> _logger;
    /// <summary>
    /// Null until the first successful load.
    /// </summary>
    private Dictionary<Guid, StockCredentials>? _map;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Web defaults read property names without regard to case and write them in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public KeychainStockCredentialStore(ILogger<KeychainStockCredentialStore> logger)
        : this(new MsalSecretBlobStorage(), logger)
    {
    }

    internal KeychainStockCredentialStore(ISecretBlobStorage storage, ILogger<KeychainStockCredentialStore> logger)
    {
        _storage = storage;
        _logger = logger;
    }

    public async Task<StockCredentials?> GetAsync(Guid connectionId, CancellationToken ct = default)
    {
        // If the token is cancelled here, the exception is thrown before the try block, so Release
        // runs only after a wait that succeeded.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = await EnsureLoadedAsync().ConfigureAwait(false);
            return map.TryGetValue(connectionId, out var credentials) ? credentials : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetAsync(Guid connectionId, StockCredentials credentials, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = await EnsureLoadedAsync().ConfigureAwait(false);
            // Copying the map first keeps the cached map unchanged if SaveAsync throws.
            var next = new Dictionary<Guid, StockCredentials>(map) { [connectionId] = credentials };
            await SaveAsync(next).ConfigureAwait(false);
            _map = next;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(Guid connectionId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = await EnsureLoadedAsync().ConfigureAwait(false);
            // Removing an id that is not present writes nothing to storage.
            if (!map.ContainsKey(connectionId))
            {
                return;
            }

            var next = new Dictionary<Guid, StockCredentials>(map);
            next.Remove(connectionId);
            await SaveAsync(next).ConfigureAwait(false);
            _map = next;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The ??= caches only a parsed result, so if LoadAsync or Parse throws, _map stays null and
    /// the next call tries the load again.
    /// </summary>
    private async Task<Dictionary<Guid, StockCredentials>> EnsureLoadedAsync() =>
        _map ??= Parse(await _storage.LoadAsync().ConfigureAwait(false));

    /// <remarks>
    /// Unparseable bytes raise <see cref="InvalidDataException"/>; entries
    /// without a login or a password are skipped.
    /// </remarks>
    private Dictionary<Guid, StockCredentials> Parse(byte[]? bytes)
    {
        var map = new Dictionary<Guid, StockCredentials>();
        if (bytes is null || bytes.Length == 0)
        {
            return map;
        }

        Dictionary<Guid, StockCredentials>? decoded;
        try
        {
            decoded = JsonSerializer.Deserialize<Dictionary<Guid, StockCredentials>>(bytes, JsonOptions);
        }
        catch (Exception e)
        {
            // Only the exception's type name is logged. The caller gets a new InvalidDataException
            // without the original as its inner exception.
            _logger.LogError("Stock credentials blob is unreadable ({ExceptionType})", e.GetType().Name);
            throw new InvalidDataException("The stock credentials blob is unreadable.");
        }

        if (decoded is null)
        {
            return map;
        }

        foreach (var (id, credentials) in decoded)
        {
            // A null entry, or one missing either field, is dropped. For example, an entry with a
            // login and no password is skipped, while the other entries still load.
            if (credentials?.Login is not null && credentials.Password is not null)
            {
                map[id] = credentials;
            }
        }

        return map;
    }

    private Task SaveAsync(Dictionary<Guid, StockCredentials> map) =>
        _storage.SaveAsync(JsonSerializer.SerializeToUtf8Bytes(map, JsonOptions));
}
