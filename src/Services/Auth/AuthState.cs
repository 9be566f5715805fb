/*
 * Immutable session snapshot that AuthService replaces on every change.
 */
namespace Valdazo.Services.Auth;

public sealed record AuthState(
    UserInfo User,
    string AccessToken,
    string RefreshToken);
