using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace Valdazo.Services;

/// <summary>
/// Tracks end-to-end internet reachability (not just local network availability).
/// <see cref="NetworkChange"/> wakes probes on adapter events; <see cref="ProbeAsync"/> does a
/// short GET to a no-content endpoint to confirm the host can actually reach the internet.
/// </summary>
public partial class ConnectivityService : ObservableObject, IDisposable
{
    private const string ProbeUrl = "https://www.gstatic.com/generate_204";
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    private readonly ILogger<ConnectivityService> _logger;
    private readonly HttpClient _http;
    /// <summary>
    /// Allows one probe at a time; both the timer loop and network-change events call ProbeAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    [ObservableProperty]
    private bool _isOnline = true;

    public ConnectivityService(ILogger<ConnectivityService> logger)
    {
        _logger = logger;
        // The client timeout caps each probe at five seconds, so a network that hangs counts as
        // offline.
        _http = new HttpClient { Timeout = ProbeTimeout };
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    /// <summary>
    /// Runs one GET probe. Overlapping calls return immediately (the running probe wins).
    /// Any HTTP status in 200-399 counts as online.
    /// </summary>
    public async Task ProbeAsync(CancellationToken ct = default)
    {
        // A zero wait means an overlapping caller skips instead of queuing behind the running
        // probe.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            bool online = false;
            // With no network adapter available, the result is offline without sending any
            // request.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                try
                {
                    // Reading only the headers is enough, because the status code is the only
                    // thing checked.
                    using var resp = await _http.GetAsync(
                        ProbeUrl,
                        HttpCompletionOption.ResponseHeadersRead,
                        ct).ConfigureAwait(false);
                    var code = (int)resp.StatusCode;
                    online = code >= 200 && code < 400;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Connectivity probe failed");
                }
            }

            SetOnline(online);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void SetOnline(bool online)
    {
        // Marshal to UI thread: callers may be a background service, and notification is observed on UI.
        UiThread.Run(() => IsOnline = online);
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // These handlers fire on system threads and cannot await, so the probe is started without
        // waiting and its errors are logged inside.
        _ = ProbeSafelyAsync();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        _ = ProbeSafelyAsync();
    }

    private async Task ProbeSafelyAsync()
    {
        try
        {
            await ProbeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Connectivity event-driven probe threw");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        _http.Dispose();
        _gate.Dispose();
    }
}
