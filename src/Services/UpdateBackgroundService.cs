using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

/// <summary>
/// Checks for an update once the host starts; later checks come from the window gaining focus
/// and from the menu.
/// </summary>
public sealed class UpdateBackgroundService : BackgroundService
{
    private readonly UpdateService _updates;
    private readonly ILogger<UpdateBackgroundService> _logger;

    public UpdateBackgroundService(UpdateService updates, ILogger<UpdateBackgroundService> logger)
    {
        _updates = updates;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // CheckAsync reports failures in its result and never throws.
        var result = await _updates.CheckAsync(stoppingToken).ConfigureAwait(false);
        _logger.LogDebug("Update check at startup: {Outcome}", result.Outcome);
    }
}
