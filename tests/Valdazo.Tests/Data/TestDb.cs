using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Valdazo.Composition;
using Valdazo.Data;
using Valdazo.Services.Navigation;
using Valdazo.Services.Upload;

namespace Valdazo.Tests.Data;

/// <summary>
/// The program's services as Program.Main registers them (AddServices), over a real SQLite file in
/// a temp directory, migrated the way Program does. Only the database file and the stock
/// connections' folder are the test's, with whatever the test registers over them; no shell is
/// built.
/// </summary>
internal sealed class TestDb : IDisposable, IAsyncDisposable
{
    private readonly Action<IServiceCollection>? _replace;
    private IHost _host;

    public string Root { get; } = Directory.CreateTempSubdirectory("valdazo-").FullName;
    public IServiceProvider Services => _host.Services;
    public IDbContextFactory<ValdazoDbContext> Factory => Get<IDbContextFactory<ValdazoDbContext>>();

    /// <param name="replace">The test's own registrations, in place of the program's.</param>
    public TestDb(Action<IServiceCollection>? replace = null)
    {
        _replace = replace;
        _host = Build();
        using var db = Factory.CreateDbContext();
        db.Database.Migrate();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Builds the services again over the same folder: the next start.</summary>
    public async Task RestartAsync()
    {
        await ((IAsyncDisposable)_host).DisposeAsync();
        _host = Build();
    }

    private IHost Build()
    {
        var builder = Host.CreateEmptyApplicationBuilder(new());
        builder.Services.AddServices()
            .ConfigureDbContext<ValdazoDbContext>(
                options => options.UseSqlite($"Data Source={Path.Combine(Root, "valdazo.db")}"), ServiceLifetime.Singleton)
            .AddSingleton(sp => new StockConnectionStore(
                sp.GetRequiredService<ILogger<StockConnectionStore>>(), StockPresetCatalog.Shipped, Root));
        _replace?.Invoke(builder.Services);
        var host = builder.Build();
        // The shell's place (MainShellViewModel binds it): pages navigated to are not shown.
        host.Services.GetRequiredService<INavigationHost>().Bind(_ => { });
        return host;
    }

    public void Dispose()
    {
        _host.Dispose();
        DeleteRoot();
    }

    public async ValueTask DisposeAsync()
    {
        await ((IAsyncDisposable)_host).DisposeAsync();
        DeleteRoot();
    }

    private void DeleteRoot()
    {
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
