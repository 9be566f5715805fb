using System.Security.Cryptography;
using System.Text;

namespace Valdazo.Services.Upload;

/// <summary>
/// The stable final form of every dedup fingerprint: the lowercase hex of the
/// SHA-256 of "{title or ''}\u001F{description or ''}\u001F{keyword1\u001Ekeyword2\u001E…}",
/// each field trimmed.
/// </summary>
public static class MetadataFingerprint
{
    private const string FieldSeparator = "\u001F";
    private const string KeywordSeparator = "\u001E";

    public static string Compute(string? title, string? description, IReadOnlyList<string> keywords)
    {
        // The separators are control characters that do not appear in ordinary text, so moving
        // text between fields changes the hash. Example: "a b" + "" and "a" + "b" differ. Keyword
        // order counts.
        var canonical = Trim(title) + FieldSeparator + Trim(description) + FieldSeparator +
                        string.Join(KeywordSeparator, keywords.Select(Trim));
        // The result is always 64 lowercase hex characters, whatever the input length.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Null and whitespace-only fields hash the same as an empty field.
    /// </summary>
    private static string Trim(string? value) => value?.Trim() ?? "";
}
