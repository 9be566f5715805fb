/*
 * Result of the code exchange: the signed-in user and the first access and refresh tokens.
 */
namespace Valdazo.Services.Auth;

public sealed record LoginResponse(
    UserInfo User,
    string AccessToken,
    string RefreshToken);
