/*
 * Calls the auth API's exchange, refresh, logout and profile endpoints on relative paths, so the
 * HttpClient's base address decides the host. Each method throws HttpRequestException on a
 * non-success status. AuthService relies on that exception to spot a 401 from GetMeAsync.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valdazo.Services.Auth;

public sealed class ValdazoAuthApiClient : IValdazoAuthApiClient
{
    private readonly HttpClient _http;

    public ValdazoAuthApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<LoginResponse> ExchangeAsync(string code, string codeVerifier, CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync("auth/exchange", new { code, codeVerifier }, ct);
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes an InvalidOperationException instead of a null result.
        return await response.Content.ReadFromJsonAsync<LoginResponse>(ct)
            ?? throw new InvalidOperationException("Empty exchange response.");
    }

    public async Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync("auth/refresh", new { refreshToken }, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TokenPair>(ct)
            ?? throw new InvalidOperationException("Empty refresh response.");
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync("auth/logout", new { refreshToken }, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Unlike the other calls, this sends the access token as a bearer header, and it returns null
    /// when the body is JSON null.
    /// </summary>
    public async Task<UserInfo?> GetMeAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "auth/me");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _http.SendAsync(req, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<UserInfo>(ct);
    }
}
