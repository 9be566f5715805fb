namespace Valdazo.Services.Auth;

/// <summary>Token persistence abstraction so the sign-in flow is testable on any OS.</summary>
public interface ITokenStore
{
    /// <summary>
    /// Load, save and clear the stored auth state as one unit.
    /// </summary>
    Task<AuthState> LoadAsync();
    Task SaveAsync(AuthState state);
    Task ClearAsync();
}
