using System;
using System.Linq;

namespace Valdazo.Services;

/// <summary>
/// Builders for the website urls the client points users at. Pages in the prefixed languages
/// take the language code as a path prefix; every other language gets the unprefixed page.
/// </summary>
public static class SiteUrls
{
    private static readonly string[] PrefixedLanguages = ["ru", "uk", "pl", "de"];

    public static string Page(string language, string path)
    {
        // Matching ignores case, but the prefix is lowercased: "DE" yields "/de".
        string prefix = PrefixedLanguages.Any(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase))
            ? "/" + language.ToLowerInvariant()
            : string.Empty;
        // The path is appended as given, so callers supply its leading slash.
        return ApiConstants.FrontendBaseUrl + prefix + path;
    }

    // The "#v" + version anchor deep-links to that version's section of the changelog page.
    public static string Changelog(string language, string version) =>
        Page(language, "/changelog") + (string.IsNullOrEmpty(version) ? string.Empty : "#v" + version);
}
