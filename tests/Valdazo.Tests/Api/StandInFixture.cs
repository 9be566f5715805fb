using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Valdazo.Tests.Api;

/// <summary>
/// Runs stubs/ApiStandIn on a free loopback port. ApiConstants reads its two environment variables
/// once, so they are set when the test assembly loads, before any test can read them. BROWSER is
/// where xdg-open sends the sign-in page when there is no display: curl follows its redirect back
/// to the program's loopback listener.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private static readonly int Port = FreePort();
    private Process? _process;

    /// <summary>For the stand-in's own test hooks (/standin/...).</summary>
    public HttpClient Http { get; } = new() { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };

    [ModuleInitializer]
    internal static void PointTheProgramAtTheStandIn()
    {
        Environment.SetEnvironmentVariable("VALDAZO_API_BASE_URL", $"http://127.0.0.1:{Port}/api/");
        Environment.SetEnvironmentVariable("VALDAZO_FRONTEND_BASE_URL", $"http://127.0.0.1:{Port}");
    }

    public async Task InitializeAsync()
    {
        // xdg-open runs $BROWSER with the URL as its last argument.
        Environment.SetEnvironmentVariable("BROWSER", "curl -sfL -o /dev/null");

        // The stand-in builds beside this project: stubs/ApiStandIn/bin/<configuration>/<framework>/.
        var output = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var dll = Path.Combine(output.FullName, "../../../../../stubs/ApiStandIn/bin", output.Parent!.Name, output.Name, "ApiStandIn.dll");
        _process = Process.Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [dll, "--urls", $"http://127.0.0.1:{Port}", "--Logging:LogLevel:Default", "Warning"]);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                (await Http.GetAsync("")).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    public Task DisposeAsync()
    {
        _process?.Kill();
        _process?.Dispose();
        return Task.CompletedTask;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
