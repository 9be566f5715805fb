/*
 * Builds the URL of the site's desktop sign-in page for a locale, with the redirect URI, the PKCE
 * challenge and the state escaped into its query and the method fixed to S256.
 */
using System;
using static Valdazo.Services.SiteUrls;

namespace Valdazo.Services.Auth;

public static class BrowserAuthUrlBuilder
{
    public static string Build(string? locale, string redirectUri, string codeChallenge, string state)
    {
        var query = "redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&code_challenge=" + Uri.EscapeDataString(codeChallenge)
            + "&code_challenge_method=S256"
            + "&state=" + Uri.EscapeDataString(state);

        return Page(locale, "/auth/desktop") + "?" + query;
    }
}
