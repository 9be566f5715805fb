/*
 * Checks that cancelling ToolProcess.RunAsync ends the child process itself, not only the awaiting
 * task.
 */
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Services;

public class ToolProcessTests
{
    [Fact]
    public async Task RunAsync_kills_the_tool_when_cancelled()
    {
        var pidFile = Path.GetTempFileName();
        using var cts = new CancellationTokenSource();
        // The shell writes its own PID and then execs sleep, so that PID becomes the sleep
        // process; the loop waits for the file's content before cancelling.
        var run = ToolProcess.RunAsync("sh", ["-c", $"echo $$ > {pidFile}; exec sleep 30"], cts.Token);
        while (new FileInfo(pidFile).Length == 0) await Task.Delay(20);

        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        var pid = File.ReadAllText(pidFile).Trim();
        File.Delete(pidFile);
        // The short pause gives the killed process time to leave /proc.
        await Task.Delay(200);
        Assert.False(Directory.Exists($"/proc/{pid}"));
    }
}
