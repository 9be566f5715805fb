using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Valdazo.Services.Upload;

/// <summary>A stock account's login.</summary>
public sealed record StockCredentials(string Login, string Password)
{
    /// <summary>
    /// Login is trimmed but the password is kept exactly, since spaces may belong to it.
    /// </summary>
    public static StockCredentials FromInput(string? login, string? password)
        => new((login ?? "").Trim(), password ?? "");

    /// <summary>
    /// Derived from Login, so it is left out of JSON to avoid storing it twice.
    /// </summary>
    [JsonIgnore]
    public bool HasLogin => Login.Length > 0;

    /// <summary>Never the password, logs repeat it.</summary>
    public override string ToString() => "StockCredentials { *** }";
}

/// <summary>Two letters for a person's badge: the first letters of the first two words,
/// or a single word's first two letters, in capitals; "?" when no word is left.</summary>
public static class StockInitials
{
    public static string FromName(string displayName)
    {
        // Null or blank names give no words; each word is split on whitespace and stripped to
        // letters and digits, so "J. R.-Smith" yields "J" and "RSmith".
        var words = (displayName ?? string.Empty)
            .Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()))
            .Where(w => w.Length > 0)
            .ToList();
        // Two or more words take one letter each, so "anna maria lee" gives "am" before capitals.
        var initials = words.Count switch
        {
            >= 2 => $"{words[0][0]}{words[1][0]}",
            1 => words[0].Length >= 2 ? words[0][..2] : words[0],
            _ => "?",
        };
        // Invariant upper-casing keeps badges the same whatever the user's culture.
        return initials.ToUpperInvariant();
    }
}
