using System.ComponentModel;

namespace Valdazo.Services.Auth;

/// <summary>Sign-in session, profile, access-token source.</summary>
public interface IAuthService : INotifyPropertyChanged
{
    bool IsLoggedIn { get; }
    UserInfo? User { get; }
    /// <summary>A login exchange or refresh round-trip is in flight.</summary>
    bool IsBusy { get; }

    /// <summary>
    /// Call before anything else on this service, to restore a stored session.
    /// </summary>
    Task InitializeAsync();
    Task SignInAsync(CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns null when there is no usable token.
    /// </summary>
    Task<string?> GetAccessTokenAsync();
    /// <summary>
    /// Returns false when the refresh fails; it does not throw for that case.
    /// </summary>
    Task<bool> TryRefreshAsync(CancellationToken ct = default);
    Task RefreshUserAsync(CancellationToken ct = default);
}
