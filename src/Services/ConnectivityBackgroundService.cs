/*
 * Probes internet connectivity in a loop until the host stops. It waits 60 seconds between probes
 * while online and 10 seconds while offline, so a restored connection is noticed sooner.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

public sealed class ConnectivityBackgroundService : BackgroundService
{
    private static readonly TimeSpan OnlineInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan OfflineInterval = TimeSpan.FromSeconds(10);

    private readonly ConnectivityService _connectivity;
    private readonly ILogger<ConnectivityBackgroundService> _logger;

    public ConnectivityBackgroundService(ConnectivityService connectivity, ILogger<ConnectivityBackgroundService> logger)
    {
        _connectivity = connectivity;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _connectivity.ProbeAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Probe errors are logged at debug level and the loop keeps running; cancellation
                // is excluded so that shutdown is not swallowed.
                _logger.LogDebug(ex, "Periodic connectivity probe threw");
            }

            // The next wait is chosen from IsOnline as read after the probe.
            var interval = _connectivity.IsOnline ? OnlineInterval : OfflineInterval;
            try
            {
                await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop quietly instead of faulting
                // ExecuteAsync.
                break;
            }
        }
    }
}
