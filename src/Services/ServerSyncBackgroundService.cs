using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

/// <summary>
/// The server-sync loop entry point: polls active runs and applies ready results, then sleeps on
/// an adaptive cadence. 5s after a tick that did work (a result is likely already waiting), 30s
/// when the queue was idle.
/// </summary>
public sealed class ServerSyncBackgroundService : BackgroundService
{
    private static readonly TimeSpan ActiveInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(30);

    private readonly JobStatusPoller _poller;
    private readonly ResultApplyService _apply;
    private readonly ILogger<ServerSyncBackgroundService> _logger;

    public ServerSyncBackgroundService(
        JobStatusPoller poller,
        ResultApplyService apply,
        ILogger<ServerSyncBackgroundService> logger)
    {
        _poller = poller;
        _apply = apply;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Stays false when the tick throws, so a failing tick backs off to the idle interval
            // rather than retrying every 5s.
            bool didWork = false;
            try
            {
                int polled = await _poller.PollActiveRunsAsync(stoppingToken).ConfigureAwait(false);
                int applied = await _apply.ApplyPendingAsync(stoppingToken).ConfigureAwait(false);
                didWork = polled > 0 || applied > 0;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only host shutdown stops the loop; any other exception is logged and the loop
                // keeps running.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Server sync tick threw");
            }

            // Example: one applied result makes the next tick 5s away; a tick with nothing polled
            // or applied waits 30s.
            TimeSpan delay = didWork ? ActiveInterval : IdleInterval;
            try
            {
                await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
