/*
 * Signs a user in through the system browser, using PKCE and a local loopback redirect. It creates
 * a verifier and challenge pair and a random state value, starts a loopback listener, and opens
 * the site's desktop auth page with those values. It then waits for the listener to return a
 * callback checked against that state. The code from the callback is exchanged, together with the
 * verifier, for a LoginResponse.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Auth;

/// <summary>
/// Runs the PKCE + loopback flow that the site page at
/// <c>/&lt;locale&gt;/auth/desktop</c> orchestrates.
/// </summary>
public sealed class BrowserAuthService : IBrowserAuthService
{
    /// <summary>
    /// Limits the wait for the browser callback, separately from the caller's token.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);
    private readonly IValdazoAuthApiClient _api;
    private readonly ILogger<BrowserAuthService> _logger;
    private readonly IUiTextSource _texts;

    public BrowserAuthService(
        IValdazoAuthApiClient api,
        ILogger<BrowserAuthService> logger,
        IUiTextSource texts)
    {
        _api = api;
        _logger = logger;
        _texts = texts;
    }

    public async Task<LoginResponse> SignInAsync(CancellationToken ct)
    {
        var pkce = PkceFactory.Create();
        // 32 uppercase hex characters; the same value goes into the URL and to AwaitCallbackAsync.
        var state = RandomNumberGenerator.GetHexString(32, lowercase: false);

        // await using disposes the listener on every exit path, timeout and exchange failure
        // included.
        await using var listener = LoopbackListener.Start();

        var texts = _texts.Text;
        var url = BrowserAuthUrlBuilder.Build(texts.LanguageCode, listener.RedirectUri, pkce.Challenge, state);
        _logger.LogInformation("Opening browser for sign-in (port {Port})", new Uri(listener.RedirectUri).Port);
        OpenBrowser(url);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(Timeout);

        var responses = new LoopbackResponseStrings(
            SuccessTitle: texts["BrowserAuth_SuccessTitle"],
            SuccessMessage: texts["BrowserAuth_SuccessMessage"],
            FailedTitle: texts["BrowserAuth_FailedTitle"],
            FailedMessage: texts["BrowserAuth_FailedMessage"]);

        // Only the internal timeout becomes a TimeoutException; cancellation by the caller's token
        // propagates as OperationCanceledException.
        LoopbackCallback callback;
        try
        {
            callback = await listener.AwaitCallbackAsync(state, responses, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            _logger.LogInformation("Browser sign-in timed out after {Minutes} min", Timeout.TotalMinutes);
            throw new TimeoutException("Browser sign-in timed out.");
        }

        // Uses the caller's token only, so the five-minute limit does not cover the exchange.
        var response = await _api.ExchangeAsync(callback.Code, pkce.Verifier, ct).ConfigureAwait(false);
        _logger.LogInformation("Browser sign-in succeeded for user {UserId}", response.User.Id);
        return response;
    }

    private static void OpenBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
