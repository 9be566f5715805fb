using System.Net;
using System.Text;
using System.Web;

namespace Valdazo.Services.Auth;

public sealed record LoopbackResponseStrings(
    string SuccessTitle,
    string SuccessMessage,
    string FailedTitle,
    string FailedMessage);

public sealed class LoopbackListener : IAsyncDisposable
{
    private readonly HttpListener _listener;

    public string RedirectUri { get; }

    private LoopbackListener(HttpListener listener, string redirectUri)
    {
        _listener = listener;
        RedirectUri = redirectUri;
    }

    /// <summary>
    /// Tries up to ten random ports in the dynamic range 49152–65535, since Next's upper bound is
    /// exclusive. Each listener that fails to bind is closed, and after the tenth failure the last
    /// bind error becomes the inner exception.
    /// </summary>
    public static LoopbackListener Start()
    {
        Exception? lastError = null;
        for (var attempt = 0; attempt < 10; attempt++)
        {
            var port = Random.Shared.Next(49152, 65536);
            var prefix = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
                return new LoopbackListener(listener, prefix);
            }
            catch (Exception ex)
            {
                lastError = ex;
                try { listener.Close(); } catch { }
            }
        }
        throw new InvalidOperationException("Could not bind a loopback port for sign-in.", lastError);
    }

    /// <summary>
    /// Requests lacking code or state get a 404, and the loop waits for the next request. A present
    /// but different state gets the failure page and throws, and a match gets the success page. The
    /// state comparison is ordinal, so case matters.
    /// </summary>
    public async Task<LoopbackCallback> AwaitCallbackAsync(string expectedState, LoopbackResponseStrings strings, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var acceptTask = _listener.GetContextAsync();
            // Cancellation stops the listener, which faults the pending GetContextAsync. The
            // registration is disposed at the end of each iteration or on return.
            using var reg = ct.Register(() =>
            {
                try { _listener.Stop(); } catch { }
            });

            HttpListenerContext context;
            try
            {
                context = await acceptTask.ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is HttpListenerException or ObjectDisposedException) && ct.IsCancellationRequested)
            {
                // Reached only when cancellation caused the fault, so this turns the listener
                // error into an OperationCanceledException.
                ct.ThrowIfCancellationRequested();
                throw;
            }

            // A URL without a query parses to an empty collection, so both Get calls return null
            // and the request is answered with a 404.
            var query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? string.Empty);
            var code = query.Get("code");
            var state = query.Get("state");
            if (code is null || state is null)
            {
                await RespondAsync(context, 404, "<h1>Not found</h1>").ConfigureAwait(false);
                continue;
            }

            if (!string.Equals(state, expectedState, StringComparison.Ordinal))
            {
                await RespondAsync(context, 400, BuildHtml(strings.FailedTitle, strings.FailedMessage)).ConfigureAwait(false);
                throw new InvalidOperationException("State mismatch on loopback callback.");
            }

            await RespondAsync(context, 200, BuildHtml(strings.SuccessTitle, strings.SuccessMessage)).ConfigureAwait(false);
            return new LoopbackCallback(code, state);
        }
    }

    /// <summary>
    /// The status, type and length are set before the body is written, because the headers are sent
    /// with the first bytes. Closing the output stream completes the response.
    /// </summary>
    private static async Task RespondAsync(HttpListenerContext ctx, int status, string html)
    {
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        ctx.Response.OutputStream.Close();
    }

    private static string BuildHtml(string title, string message)
    {
        // Title and message are HTML-encoded, so the text in the strings record cannot add markup
        // to the page.
        var t = WebUtility.HtmlEncode(title);
        var m = WebUtility.HtmlEncode(message);
        return "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + t + "</title>"
            + "<style>body{font-family:-apple-system,Segoe UI,sans-serif;color:#111;background:#f5f4f1;display:flex;align-items:center;justify-content:center;height:100vh;margin:0}"
            + ".card{background:#fff;padding:32px 40px;border-radius:8px;box-shadow:0 2px 12px rgba(0,0,0,.06);text-align:center}"
            + "h1{font-size:18px;margin:0 0 8px}p{margin:0;color:#555;font-size:14px}</style></head>"
            + $"<body><div class=\"card\"><h1>{t}</h1><p>{m}</p></div></body></html>";
    }

    /// <summary>
    /// Close also stops the listener; errors are swallowed so that disposal does not throw.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try { _listener.Close(); } catch { }
        return ValueTask.CompletedTask;
    }
}
