/*
 * Checks that CheckAsync, run where the build is not installed, returns NotInstalled and sets the
 * same status on the service.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Services;

public class UpdateServiceTests
{
    // On the UI thread, as the status is set through UiThread.
    [AvaloniaFact]
    public async Task CheckAsync_reports_a_build_that_is_not_installed_as_NotInstalled()
    {
        var updates = new UpdateService(NullLogger<UpdateService>.Instance, CancellationToken.None);

        var result = await updates.CheckAsync();
        // RunJobs runs the status update posted to the UI thread before Status is read.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(CheckOutcome.NotInstalled, result.Outcome);
        Assert.Equal(UpdateStatus.NotInstalled, updates.Status);
    }
}
