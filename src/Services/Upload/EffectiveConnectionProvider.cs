using System.Collections.Generic;

namespace Valdazo.Services.Upload;

/// <summary>
/// Resolves the configured connections into what the uploader needs, joining the stored
/// connection, its catalogue preset and its secret. The only place that combination is made.
/// </summary>
public sealed class EffectiveConnectionProvider : IEffectiveConnectionProvider
{
    private readonly StockConnectionStore store;
    private readonly StockPresetCatalog catalog;
    private readonly StockCredentialQueue credentials;

    /// <summary>
    /// Lets a caller tell "no destinations" from "the connections file could not be read". Without
    /// this an unreadable file starts an upload that succeeds everywhere while storing nothing.
    /// </summary>
    public bool SettingsLoadFailed => store.LoadFailed;

    public EffectiveConnectionProvider(
        StockConnectionStore store, StockPresetCatalog catalog, StockCredentialQueue credentials)
    {
        this.store = store;
        this.catalog = catalog;
        this.credentials = credentials;
    }

    public async Task<EffectiveConnectionSettings?> ResolveAsync(
        System.Guid connectionId, CancellationToken ct = default)
    {
        // An unknown id gives null, the same as a connection that cannot deliver.
        var connection = store.Current.Connections.FirstOrDefault(c => c.Id == connectionId);
        return connection is null ? null : await ResolveAsync(connection, ct);
    }

    public async Task<IReadOnlyList<EffectiveConnectionSettings>> GetDestinationsAsync(
        CancellationToken ct = default)
    {
        var result = new List<EffectiveConnectionSettings>();

        foreach (var connection in store.Current.Connections)
        {
            // Hidden connections and those without a login are skipped before the secret store is
            // read. Entries that do not resolve are left out, so the list can be empty even when
            // connections exist.
            if (!connection.ShowInDestinations || !connection.HasCredentials)
            {
                continue;
            }

            var resolved = await ResolveAsync(connection, ct);
            if (resolved is not null)
            {
                result.Add(resolved);
            }
        }

        return result;
    }

    async Task<EffectiveConnectionSettings?> ResolveAsync(StockConnection connection, CancellationToken ct)
    {
        var preset = catalog.PresetOf(connection);
        // Checked here as well so a retired preset never reads the secret store.
        if (!ConnectionSettingsResolver.AcceptsUploads(preset))
        {
            return null;
        }

        var secret = await credentials.GetStoredCredentialsAsync(connection.Id, ct);
        return ConnectionSettingsResolver.Resolve(connection, preset, secret);
    }
}
