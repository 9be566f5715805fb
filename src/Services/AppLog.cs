/*
 * Holds one process-wide Serilog logger that writes to daily rolling files under the user's
 * application data folder and to debug output. Initialize builds the logger and installs it as the
 * static Log.Logger. Before Initialize and after Shutdown, Logger falls back to a logger that
 * discards every event.
 */
using Serilog;

namespace Valdazo.Services;

public static class AppLog
{
    public static Serilog.ILogger Logger => _logger ?? Serilog.Core.Logger.None;

    public static string LogDirectory { get; private set; } = "";

    private static Serilog.Core.Logger? _logger;

    public static void Initialize()
    {
        // A second call returns early, so the directory and logger are set up only once until
        // Shutdown clears the field.
        if (_logger is not null)
            return;

        LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valdazo", "logs");
        Directory.CreateDirectory(LogDirectory);

        _logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.File(
                Path.Combine(LogDirectory, "app-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Logger = _logger;
        _logger.Information("Logger initialized. Directory: {LogDirectory}", LogDirectory);
    }

    public static void Shutdown()
    {
        Log.CloseAndFlush();
        _logger?.Dispose();
        // Clearing the field makes Logger fall back to the discarding logger and lets Initialize
        // run again.
        _logger = null;
    }
}
