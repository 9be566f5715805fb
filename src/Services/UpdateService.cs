/*
 * Checks a web-hosted release feed through Velopack, downloads any newer release and later applies
 * it with a restart, exposing progress as observable Status and AvailableVersion. CheckAsync and
 * CheckOnFocusAsync share one in-flight check task under a lock, so concurrent callers await the
 * same RunCheckAsync instead of starting their own. RunCheckAsync builds the UpdateManager on
 * first use, moves Status through Checking and Downloading to an end state, and keeps the
 * downloaded UpdateInfo. ApplyPendingAndRestart needs that kept manager and info, so it does
 * nothing until a check has finished a download.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Models;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace Valdazo.Services;

/// <summary>
/// Version is filled for ReadyToApply results; Error carries only the exception message of a Failed
/// result.
/// </summary>
public readonly record struct CheckResult(CheckOutcome Outcome, string? Version = null, string? Error = null);

public partial class UpdateService : ObservableObject
{
    // Update hosting site, read from the assembly's "UpdateUrl" metadata.
    private static readonly string UpdateUrl =
        typeof(UpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "UpdateUrl").Value!;

    private readonly ILogger<UpdateService> _logger;
    private readonly CancellationToken _appStopping;
    /// <summary>
    /// Guards _check and _lastCheckUtc, which CheckAsync and CheckOnFocusAsync both read and
    /// replace.
    /// </summary>
    private readonly Lock _checkLock = new();
    /// <summary>
    /// The latest check task, running or finished; every caller that arrives while it runs awaits
    /// this same task.
    /// </summary>
    private Task<CheckResult>? _check;
    /// <summary>
    /// Built once and reused, so ApplyPendingAndRestart applies through the same manager that did
    /// the download.
    /// </summary>
    private UpdateManager? _manager;
    /// <summary>
    /// Set only after a download completes, so a cancelled or failed download leaves it null and
    /// the next check retries.
    /// </summary>
    private UpdateInfo? _pendingInfo;
    /// <summary>
    /// Stamped when a check starts, not when it ends, so the focus throttle window counts from the
    /// start.
    /// </summary>
    private DateTimeOffset _lastCheckUtc = DateTimeOffset.MinValue;
    private static readonly TimeSpan FocusCheckThrottle = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The generated Status setter also raises change notification for IsUpdateReady, which is
    /// computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateReady))]
    private UpdateStatus _status;

    [ObservableProperty]
    private string? _availableVersion;

    public bool IsUpdateReady => Status == UpdateStatus.ReadyToApply;

    public UpdateService(ILogger<UpdateService> logger, CancellationToken appStopping)
    {
        _logger = logger;
        // Passed only to the download and to the shutdown catch filter; the feed request itself
        // takes no token.
        _appStopping = appStopping;
    }

    public async Task<CheckResult> CheckAsync(CancellationToken ct = default)
    {
        Task<CheckResult> check;
        using (_checkLock.EnterScope())
        {
            // Single-flight: one Velopack check at a time. Once a check succeeded (ReadyToApply), later checks skip by themselves without an HTTP request.
            if (_check is { IsCompleted: false })
            {
                _logger.LogDebug("Velopack: a check is already running, waiting for its result");
            }
            else
            {
                _lastCheckUtc = DateTimeOffset.UtcNow;
                // CancellationToken.None keeps one caller's token from stopping a check that other
                // callers may share.
                _check = Task.Run(() => RunCheckAsync(), CancellationToken.None);
            }

            check = _check;
        }

        try
        {
            // WaitAsync lets this caller stop waiting on its own token while the shared check
            // keeps running.
            return await check.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // ct is the caller's token, not the check's, so this does not cancel the shared check (which WaitAsync abandons, never cancels).
            return new CheckResult(CheckOutcome.Cancelled);
        }
    }

    private async Task<CheckResult> RunCheckAsync()
    {
        try
        {
            // Status is left as it is here, so a bound UI keeps showing ReadyToApply.
            if (_pendingInfo is { } pending)
            {
                _logger.LogDebug("Velopack: update already downloaded and pending restart, skipping check");
                return new CheckResult(CheckOutcome.ReadyToApply, VersionOf(pending));
            }

            SetStatus(UpdateStatus.Checking);

            // Needs no lock: a new RunCheckAsync starts only after the previous check task has
            // completed.
            UpdateManager manager = _manager ??= BuildManager();
            // Outside a Velopack install the check ends here without contacting the feed.
            if (!manager.IsInstalled)
            {
                _logger.LogDebug("Velopack: not installed, skipping update check");
                SetStatus(UpdateStatus.NotInstalled);
                return new CheckResult(CheckOutcome.NotInstalled);
            }

            _logger.LogInformation("Velopack: checking {Url}", UpdateUrl);
            // A null result means the feed has no newer release.
            UpdateInfo? info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null)
            {
                _logger.LogDebug("Velopack: no updates available");
                SetStatus(UpdateStatus.UpToDate);
                return new CheckResult(CheckOutcome.UpToDate);
            }

            string version = VersionOf(info);
            _logger.LogInformation("Velopack: update {Version} found, downloading…", version);
            SetStatus(UpdateStatus.Downloading, version);
            await manager.DownloadUpdatesAsync(info, cancelToken: _appStopping).ConfigureAwait(false);
            _pendingInfo = info;
            _logger.LogInformation("Velopack: update {Version} downloaded, pending restart", version);
            SetStatus(UpdateStatus.ReadyToApply, version);
            return new CheckResult(CheckOutcome.ReadyToApply, version);
        }
        catch (OperationCanceledException) when (_appStopping.IsCancellationRequested)
        {
            // app shutdown: a quiet no-update, not a failure
            SetStatus(UpdateStatus.Idle);
            return new CheckResult(CheckOutcome.Cancelled);
        }
        catch (Exception ex)
        {
            // Any other exception, including one from BuildManager, becomes a Failed result
            // instead of faulting the shared task.
            _logger.LogWarning(ex, "Velopack update check failed");
            SetStatus(UpdateStatus.Failed);
            return new CheckResult(CheckOutcome.Failed, Error: ex.Message);
        }
    }

    /// <summary>Runs a quiet check when the app window receives focus, without restarting.</summary>
    /// <remarks>Throttled: starts a new check once the last check is older than <see cref="FocusCheckThrottle"/> (30 minutes), otherwise returns the existing check.</remarks>
    public Task<CheckResult> CheckOnFocusAsync()
    {
        using (_checkLock.EnterScope())
        {
            // Example: a check started 10 minutes ago is returned as is, running or finished;
            // after 30 minutes a new one is requested.
            if (_check is { } existing && DateTimeOffset.UtcNow - _lastCheckUtc < FocusCheckThrottle)
            {
                return existing;
            }
        }

        // The lock is released first; CheckAsync takes it again and may still join a check that is
        // running.
        return CheckAsync();
    }

    public void ApplyPendingAndRestart()
    {
        if (_manager is null || _pendingInfo is null || Status != UpdateStatus.ReadyToApply)
        {
            _logger.LogDebug("Velopack: no pending update to apply");
            return; // Status is ReadyToApply only after a successful manager-backed download, so a verified update object exists.
        }

        _logger.LogInformation("Velopack: applying update and restarting");
        _manager.ApplyUpdatesAndRestart(_pendingInfo);
    }

    private UpdateManager BuildManager()
    {
        var logger = new MicrosoftVelopackLogger(_logger);
        IVelopackLocator locator = VelopackLocator.CreateDefaultForPlatform(logger: logger);
        // Velopack's own log output goes through the wrapped app logger; releases are read from
        // UpdateUrl.
        return new UpdateManager(new SimpleWebSource(UpdateUrl), locator: locator);
    }

    private static string VersionOf(UpdateInfo info)
        => info.TargetFullRelease.Version.ToString();

    // The check runs on a pool thread, so every status transition is marshalled onto the UI thread.
    private void SetStatus(UpdateStatus status, string? version = null)
        => UiThread.Run(() =>
        {
            // Both are set in one UI-thread callback; a call without a version, such as Checking,
            // clears AvailableVersion to null.
            Status = status;
            AvailableVersion = version;
        });

    // Routes Velopack's framework logging into the app's Microsoft logger.
    private sealed class MicrosoftVelopackLogger(ILogger logger) : IVelopackLogger
    {
        /// <summary>
        /// Unlisted levels, Information among them, map to Information; the message goes in as a
        /// template argument, so braces in Velopack text are not read as placeholders.
        /// </summary>
        public void Log(VelopackLogLevel level, string? message, Exception? exception)
            => logger.Log(
                level switch {
                    VelopackLogLevel.Trace => LogLevel.Trace,
                    VelopackLogLevel.Debug => LogLevel.Debug,
                    VelopackLogLevel.Warning => LogLevel.Warning,
                    VelopackLogLevel.Error => LogLevel.Error,
                    VelopackLogLevel.Critical => LogLevel.Critical,
                    _ => LogLevel.Information,
                },
                exception,
                "Velopack: {Message}",
                message);
    }
}
