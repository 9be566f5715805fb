namespace Valdazo.Services.Auth;

/// <summary>
/// Distinct from the main "api" client: logout must not carry the access token, and the
/// sign-in exchange has none at all.
/// </summary>
public interface IValdazoAuthApiClient
{
    /// <summary>
    /// The code verifier must belong to the same sign-in attempt that produced the code.
    /// </summary>
    Task<LoginResponse> ExchangeAsync(string code, string codeVerifier, CancellationToken ct = default);
    Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken ct = default);
    /// <summary>
    /// Sends the refresh token only, never the access token.
    /// </summary>
    Task LogoutAsync(string refreshToken, CancellationToken ct = default);
    Task<UserInfo> GetMeAsync(string accessToken, CancellationToken ct = default);
}
