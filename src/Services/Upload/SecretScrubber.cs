using System.Text.RegularExpressions;

namespace Valdazo.Services.Upload;

/// <summary>
/// Masks known secrets in a piece of text. Only secrets are removed; everything else,
/// such as the host, stays.
/// </summary>
public static class SecretScrubber
{
    public const string Mask = "***";

    public static string Scrub(string text, IEnumerable<string> secrets)
    {
        // Longest first, against overlap. Blank entries are skipped.
        List<string> candidates = secrets
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct()
            .OrderByDescending(s => s.Length)
            .ToList();

        // With no secrets or empty text, the input comes back unchanged.
        if (candidates.Count == 0 || text.Length == 0)
        {
            return text;
        }

        // Alternation takes the first alternative that matches at a position. With "ab" and "abc",
        // listing "abc" first masks it whole instead of leaving "c". Escaping makes each secret
        // literal, and matching ignores case.
        string pattern = string.Join('|', candidates.Select(Regex.Escape));
        return Regex.Replace(text, pattern, Mask, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
