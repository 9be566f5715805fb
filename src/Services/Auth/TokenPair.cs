/*
 * Tokens returned by a refresh; both replace the pair held in the session.
 */
namespace Valdazo.Services.Auth;

public sealed record TokenPair(
    string AccessToken,
    string RefreshToken);
