using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Valdazo.Data;

// Every connection EF opens gets WAL journaling and a busy_timeout — concurrent writers retry the
// lock inside SQLite for up to 5 s instead of failing straight away with SQLITE_BUSY.
internal sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// WAL is persistent in the database file, while busy_timeout lasts only for the connection, so
    /// both are reissued on every open.
    /// </summary>
    private const string PragmaScript = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";

    /// <summary>
    /// Runs after every connection open, including reopens EF performs within one context.
    /// </summary>
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        ApplyPragmas(connection);
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await ApplyPragmasAsync(connection, cancellationToken);
    }

    private static void ApplyPragmas(DbConnection connection)
    {
        using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = PragmaScript;
        cmd.ExecuteNonQuery();
    }

    private static async Task ApplyPragmasAsync(DbConnection connection, CancellationToken ct)
    {
        await using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = PragmaScript;
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
