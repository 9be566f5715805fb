using System.Diagnostics;

namespace Valdazo.Services;

/// <summary>
/// Runs a command-line tool once: started directly with an argument list (no shell, no window),
/// stdout read whole as raw bytes, only the tail of stderr kept.
/// </summary>
internal static class ToolProcess
{
    /// <summary>Longer stderr output keeps only its last characters.</summary>
    private const int ErrorTailLength = 4000;

    /// <summary>
    /// Cancelling kills the tool with its child processes and throws OperationCanceledException.
    /// </summary>
    internal static async Task<ToolRun> RunAsync(string fileName, IEnumerable<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Failed to start {Path.GetFileName(fileName)}");

        // Both pipes are drained at once, so a tool that fills one never blocks on the other.
        using var output = new MemoryStream();
        var stdout = process.StandardOutput.BaseStream.CopyToAsync(output, CancellationToken.None);
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* already exited */ }
            throw;
        }

        await stdout;
        var error = await stderr;
        return new ToolRun(process.ExitCode, output.ToArray(),
            error.Length > ErrorTailLength ? error[^ErrorTailLength..] : error);
    }
}
