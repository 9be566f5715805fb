/*
 * Entry point that runs the Velopack hook, sets up logging and global exception logging, builds
 * the generic host, migrates the database, and then runs the Avalonia desktop app until it exits.
 * App.Services is assigned before migrations and UI start. The host is stopped and disposed, and
 * logging shut down, even when startup throws.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using Avalonia.Logging;
using Avalonia.Media;
using Velopack;
using Valdazo.Composition;
using Valdazo.Services;
using Valdazo.Services.Auth;
using Valdazo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Valdazo;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var sw = Stopwatch.StartNew();
        VelopackApp.Build().Run();
        Log.Information("Velopack: {Ms}ms", sw.ElapsedMilliseconds);
        sw.Restart();

        // Serilog's buffered events are also flushed when the process ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Log.CloseAndFlush();
        AppLog.Initialize();

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception");

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Fatal(e.Exception, "Unobserved task exception");
            // Marking the exception observed keeps it from being escalated after it is logged.
            e.SetObserved();
        };

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddServices();
        // Serilog becomes the only logging provider, replacing the host's defaults.
        builder.Logging.ClearProviders().AddSerilog();
        IHost? host = null;

        try
        {
            host = builder.Build();
            Log.Information("Host build: {Ms}ms", sw.ElapsedMilliseconds);
            sw.Restart();

            App.Services = host.Services;

            // Migration failures are rethrown, so Main ends before the UI can open against an
            // unmigrated database.
            ApplyDatabaseMigrations(host.Services);
            Log.Information("Migrations: {Ms}ms", sw.ElapsedMilliseconds);
            sw.Restart();

            // Auth initialization is started without being awaited, so it runs alongside UI
            // startup.
            _ = host.Services.GetRequiredService<IAuthService>().InitializeAsync();

            // Blocks until the desktop lifetime ends.
            StartDesktopLifetime(host, args, StartAvaloniaApp);
        }
        finally
        {
            if (host is not null)
            {
                host.StopAsync().GetAwaiter().GetResult();
                host.Dispose();
            }

            AppLog.Shutdown();
        }
    }

    internal static void StartDesktopLifetime(
        IHost host, string[] args, Action<string[]> startLifetime)
    {
        // App reads this in its window Opened handler to start the host.
        App.Host = host;
        startLifetime(args);
    }

    private static void ApplyDatabaseMigrations(IServiceProvider services)
    {
        try
        {
            using var db = services.GetRequiredService<IDbContextFactory<ValdazoDbContext>>().CreateDbContext();
            db.Database.Migrate();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to apply database migrations");
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions
            {
                DefaultFamilyName = "fonts:Inter#Inter"
            })
            .LogToTrace(LogEventLevel.Warning);

    private static void StartAvaloniaApp(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
}
