/*
 * Keeps the signed-in session in memory as one immutable AuthState reference and writes each
 * change to ITokenStore before swapping that reference. InitializeAsync loads the stored session
 * once. SignInAsync builds a state from the browser flow, while LogoutAsync and failed refreshes
 * clear both the store and the reference. RefreshUserAsync fetches the profile and, on a 401, goes
 * through TryRefreshAsync, which runs one token refresh at a time behind a semaphore. Because
 * states are replaced and never mutated, ReferenceEquals on an earlier snapshot shows whether
 * another call changed the session in the meantime.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Auth;

/// <summary>
/// In-memory holder of the current session. Persists every change through
/// <see cref="ITokenStore"/>. Raises INotifyPropertyChanged so the UI
/// can update reactively.
/// </summary>
public sealed class AuthService : IAuthService, INotifyPropertyChanged
{
    private readonly ITokenStore _store;
    private readonly IValdazoAuthApiClient _api;
    private readonly IBrowserAuthService _browser;
    private readonly ILogger<AuthService> _logger;

    /// <summary>
    /// One slot, so concurrent callers do not each send the refresh token to the server; a caller
    /// that waited re-checks the state once it gets in.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private AuthState? _state;
    /// <summary>
    /// Set before the load is awaited, so a second call made while the first is still loading
    /// returns at once without waiting for it.
    /// </summary>
    private volatile bool _initialized;
    private bool _isBusy;

    public AuthService(
        ITokenStore store,
        IValdazoAuthApiClient api,
        IBrowserAuthService browser,
        ILogger<AuthService> logger)
    {
        _store = store;
        _api = api;
        _browser = browser;
        _logger = logger;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsLoggedIn => _state is not null;

    public UserInfo? User => _state?.User;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value)
            {
                return;
            }

            _isBusy = value;
            Raise(nameof(IsBusy));
        }
    }

    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;

        var previous = _state;
        _state = await _store.LoadAsync();

        // Events fire only when the loaded reference differs from the current one; loading null
        // over a null state raises nothing.
        if (!ReferenceEquals(previous, _state))
        {
            Raise(nameof(IsLoggedIn));
            Raise(nameof(User));
        }
    }

    public async Task SignInAsync(CancellationToken ct = default)
    {
        // A sign-in already in progress makes this call return at once without error; IsBusy is
        // set only here, so it tracks browser sign-ins alone.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var response = await _browser.SignInAsync(ct);

            var next = new AuthState(response.User, response.AccessToken, response.RefreshToken);
            // The store is written before _state is swapped, so if SaveAsync throws, the in-memory
            // session is left unchanged and the exception reaches the caller.
            await _store.SaveAsync(next);
            _state = next;

            Raise(nameof(IsLoggedIn));
            Raise(nameof(User));
        }
        catch (OperationCanceledException)
        {
            // Both catch blocks only log and rethrow; the finally block resets IsBusy on every
            // path.
            _logger.LogInformation("Sign-in cancelled by user");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Browser sign-in failed");
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        var current = _state;
        if (current is null)
        {
            return;
        }

        try
        {
            // Server revocation is best-effort: any exception, cancellation through ct included,
            // is logged and local state is still cleared.
            await _api.LogoutAsync(current.RefreshToken, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Server logout failed; clearing local state anyway");
        }

        await _store.ClearAsync();
        _state = null;
        Raise(nameof(IsLoggedIn));
        Raise(nameof(User));
    }

    /// <summary>
    /// Returns the cached token without checking its expiry; new tokens come only from
    /// TryRefreshAsync.
    /// </summary>
    public Task<string?> GetAccessTokenAsync()
        => Task.FromResult(_state?.AccessToken);

    /// <summary>
    /// Best-effort refresh of the <c>User</c> profile from the server.
    /// Raises <see cref="PropertyChanged"/> only when the profile differs.
    /// Network or auth errors are swallowed — the caller keeps the cached
    /// value and the next call retries.
    /// </summary>
    public async Task RefreshUserAsync(CancellationToken ct = default)
    {
        var current = _state;
        if (current is null)
        {
            return;
        }

        try
        {
            UserInfo? me;
            try
            {
                me = await _api.GetMeAsync(current.AccessToken, ct);
            }
            catch (HttpRequestException hreEx) when (hreEx.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Only a 401 triggers a refresh and a single retry; a failed refresh has already
                // logged the user out, so this just returns.
                if (!await TryRefreshAsync(ct))
                {
                    return;
                }

                // Re-read because TryRefreshAsync replaced the state; a second 401 on the retry
                // falls through to the outer catch and is only logged.
                var afterRefresh = _state;
                if (afterRefresh is null)
                {
                    return;
                }

                me = await _api.GetMeAsync(afterRefresh.AccessToken, ct);
            }

            if (me is null)
            {
                return;
            }

            // Read again because a logout or refresh may have run during the await; record
            // equality compares every UserInfo member, so an unchanged profile causes no save and
            // no event.
            var snapshot = _state;
            if (snapshot is null || Equals(snapshot.User, me))
            {
                return;
            }

            // Built from the latest snapshot so that tokens from a concurrent refresh are kept.
            var next = snapshot with { User = me };
            await _store.SaveAsync(next);
            _state = next;
            Raise(nameof(User));
        }
        catch (Exception ex)
        {
            // Network stalls, parse errors, etc. — keep cached profile.
            _logger.LogWarning(ex, "Failed to refresh current user");
        }
    }

    public async Task<bool> TryRefreshAsync(CancellationToken ct = default)
    {
        // This pre-wait snapshot is the reference that later shows whether another caller
        // refreshed first.
        var snapshotBefore = _state;
        if (snapshotBefore is null)
        {
            return false;
        }

        // Cancellation here throws before the try, so Release is never called for a slot that was
        // not taken.
        await _refreshLock.WaitAsync(ct);
        try
        {
            // Another caller may have refreshed while we were waiting; re-read.
            if (!ReferenceEquals(_state, snapshotBefore) && _state is not null)
            {
                return true;
            }

            try
            {
                // Uses the refresh token from the pre-wait snapshot; the new state keeps the same
                // User and replaces both tokens.
                var response = await _api.RefreshAsync(snapshotBefore.RefreshToken, ct);
                var next = snapshotBefore with
                {
                    AccessToken = response.AccessToken,
                    RefreshToken = response.RefreshToken,
                };
                await _store.SaveAsync(next);
                _state = next;
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Any failure other than the caller cancelling, including network errors, ends the
                // session and clears stored tokens.
                _logger.LogWarning(ex, "Refresh failed, forcing local logout");
                await _store.ClearAsync();
                _state = null;
                Raise(nameof(IsLoggedIn));
                Raise(nameof(User));
                return false;
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread before the state-changing method goes on.
    /// </summary>
    private void Raise(string property)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
