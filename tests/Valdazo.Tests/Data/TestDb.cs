using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Data;
using Valdazo.Data.CompiledModels;

namespace Valdazo.Tests.Data;

/// <summary>
/// A real SQLite file in a temp directory, with the context options InfrastructureRegistrations
/// gives the app (compiled model, pragma interceptor), migrated the way Program does.
/// </summary>
internal sealed class TestDb : IDisposable
{
    private readonly ServiceProvider _services;

    public string Root { get; } = Directory.CreateTempSubdirectory("valdazo-").FullName;
    public IDbContextFactory<ValdazoDbContext> Factory { get; }

    public TestDb()
    {
        var dbPath = Path.Combine(Root, "valdazo.db");
        _services = new ServiceCollection()
            .AddDbContextFactory<ValdazoDbContext>(
                options => options.UseModel(ValdazoDbContextModel.Instance)
                    .UseSqlite($"Data Source={dbPath}")
                    .AddInterceptors(new SqlitePragmaInterceptor()),
                ServiceLifetime.Singleton)
            .BuildServiceProvider();
        Factory = _services.GetRequiredService<IDbContextFactory<ValdazoDbContext>>();
        using var db = Factory.CreateDbContext();
        db.Database.Migrate();
    }

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        // A store may still be finishing a write of its own into the folder; the next try gets it.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Delete(Root, recursive: true);
                return;
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(100);
            }
        }
    }
}
