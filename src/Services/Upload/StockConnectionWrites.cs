/*
 * Applies a replacement function to one connection in the settings through the store's Update.
 */
using Valdazo.Models;

namespace Valdazo.Services.Upload;

/// <summary>
/// Updates to a single stock connection inside the settings.
/// </summary>
internal static class StockConnectionWrites
{
    public static StockConnection Find(UploadSettings settings, Guid id)
        => settings.Connections.FirstOrDefault(c => c.Id == id)
           ?? throw new KeyNotFoundException($"No stock connection with id {id}.");

    public static void UpdateConnection(
        this StockConnectionStore store, Guid id, Func<StockConnection, StockConnection> change)
    {
        var current = Find(store.Current, id);
        // Connections are records, so == compares values and an equal result skips the store
        // update.
        if (change(current) == current) return; // nothing would change
        store.Update(s =>
        {
            // Rechecks inside the update, so a connection removed since the first lookup throws
            // KeyNotFoundException there.
            Find(s, id);
            return s with
            {
                Connections = s.Connections
                    .Select(c => c.Id == id ? change(c) : c)
                    .ToList(),
            };
        });
    }
}
