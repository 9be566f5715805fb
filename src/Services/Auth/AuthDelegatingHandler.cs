/*
 * Adds a bearer token from the auth service to each outgoing request and, when the server answers
 * 401, refreshes the token and replays the request once. SendAsync attaches the token and sends.
 * On a 401 it gives up and returns the response if the request was already a retry, the user is
 * not logged in, or the refresh fails. Only when all three checks pass is the first response
 * disposed and a copy of the request, marked as a retry and given the new token, sent down the
 * pipeline.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Valdazo.Services.Auth;

public sealed class AuthDelegatingHandler : DelegatingHandler
{
    /// <summary>
    /// Option flag set on the replayed request; a request carrying true is never retried, so a
    /// second 401 cannot start another refresh.
    /// </summary>
    private static readonly HttpRequestOptionsKey<bool> RetriedKey =
        new("Valdazo.AuthRetried");

    private readonly IAuthService _auth;

    public AuthDelegatingHandler(IAuthService auth)
    {
        _auth = auth;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        await AttachBearer(request);

        var response = await base.SendAsync(request, ct);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // A request that never set the flag reads as a first attempt.
        if (request.Options.TryGetValue(RetriedKey, out var already) && already)
        {
            return response;
        }

        if (!_auth.IsLoggedIn)
        {
            return response;
        }

        var refreshed = await _auth.TryRefreshAsync(ct);
        if (!refreshed)
        {
            // Refresh failed — return the 401 as-is so callers surface it.
            return response;
        }

        // Only the retry's response reaches the caller, so the original 401 is released here.
        response.Dispose();

        // On success the caller owns the retry message; on an exception it is disposed here and
        // the exception rethrown.
        var retry = await CloneRequestAsync(request, ct);
        try
        {
            retry.Options.Set(RetriedKey, true);
            await AttachBearer(retry);
            return await base.SendAsync(retry, ct);
        }
        catch
        {
            retry.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The token is read on every call, so the retry picks up the refreshed value; a null token
    /// leaves any existing Authorization header untouched.
    /// </summary>
    private async Task AttachBearer(HttpRequestMessage req)
    {
        var token = await _auth.GetAccessTokenAsync();
        if (token != null)
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// Buffers the content into a byte array, so the source content must still be readable, and
    /// copies content headers such as Content-Type without validation; the copied Authorization
    /// header is later replaced by AttachBearer.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage src, CancellationToken ct)
    {
        var clone = new HttpRequestMessage(src.Method, src.RequestUri)
        {
            Version = src.Version
        };

        if (src.Content != null)
        {
            var bytes = await src.Content.ReadAsByteArrayAsync(ct);
            clone.Content = new ByteArrayContent(bytes);
            foreach (var header in src.Content.Headers)
            {
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        foreach (var header in src.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return clone;
    }
}
