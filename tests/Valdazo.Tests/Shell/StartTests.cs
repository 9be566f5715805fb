/*
 * Starts the program twice the way Program.Main does, in fresh XDG config and data folders. It
 * checks that the program opens on the Queue page and that state changed before the first
 * shutdown, the window width and the folder-name export option, comes back on the second start.
 * Started builds the host, migrates the database, runs App's initialisation in an
 * explicit-shutdown desktop lifetime and shows the main window. Disposing it tears down the
 * lifetime, the host and App.Services.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Valdazo.Composition;
using Valdazo.Data;
using Valdazo.ViewModels;

namespace Valdazo.Tests.Shell;

public class StartTests
{
    [AvaloniaFact]
    public void The_program_opens_on_the_Queue_page_and_what_its_exit_saved_comes_back_on_the_next_start()
    {
        // The data folder is ApplicationData/Valdazo (XDG_CONFIG_HOME), here a fresh one.
        var root = Directory.CreateTempSubdirectory("valdazo-start-").FullName;
        var config = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        // The previous values are kept so that finally can restore the environment for other
        // tests.
        var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            using (var first = new Started())
            {
                var page = first.Window.GetVisualDescendants().OfType<ContentPresenter>()
                    .Single(p => p.Content is QueueViewModel);
                Assert.Equal("QueueView", page.Child?.GetType().Name);

                first.Window.Width = 1400;
                first.Root.Shell.Queue.IncludeFolderNameInExport = true;
                first.Lifetime.Shutdown();
            }

            // The database file is expected under the config folder, at Valdazo/valdazo.db.
            Assert.True(File.Exists(Path.Combine(config, "Valdazo", "valdazo.db")));
            using var second = new Started();
            Assert.Equal(1400, second.Window.Width);
            Assert.True(second.Root.Shell.Queue.IncludeFolderNameInExport);
            second.Lifetime.Shutdown();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            // Pooled SQLite connections can keep the database file open, so the pools are cleared
            // before the folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// The start as Program.Main makes it: the host with AddServices (every registration checked
    /// on build), the migration, then App's main window shown in a desktop lifetime.
    /// </summary>
    private sealed class Started : IDisposable
    {
        private readonly IHost _host;

        /// <summary>
        /// OnExplicitShutdown keeps the lifetime running when windows close; the test ends it by
        /// calling Shutdown.
        /// </summary>
        public ClassicDesktopStyleApplicationLifetime Lifetime { get; } = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        public Window Window { get; }
        public RootViewModel Root => (RootViewModel)Window.DataContext!;

        public Started()
        {
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { EnvironmentName = Environments.Development });
            builder.Services.AddServices();
            _host = builder.Build();
            App.Services = _host.Services;
            // The migration runs before App starts, so the window and view models find the schema
            // in place.
            using (var db = _host.Services.GetRequiredService<IDbContextFactory<ValdazoDbContext>>().CreateDbContext())
                db.Database.Migrate();

            // OnFrameworkInitializationCompleted is called directly with the lifetime already set;
            // it sets the main window that is read on the next line.
            new App { ApplicationLifetime = Lifetime }.OnFrameworkInitializationCompleted();
            Window = Lifetime.MainWindow!;
            // App.axaml's view locator; the test application has the program's resources only.
            Window.DataTemplates.Add(new ViewLocator());
            Window.Show();
            // The window opens and activates (the shell's activation handler runs) before the test looks.
            Dispatcher.UIThread.RunJobs();
        }

        public void Dispose()
        {
            // The lifetime is disposed before the host, and App.Services is cleared last so that
            // the next start sets its own provider.
            Lifetime.Dispose();
            _host.Dispose();
            App.Services = null;
        }
    }
}
