using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Valdazo.Services;

/// <summary>
/// Round-trips a category→labels map through terse JSON, e.g. <c>{"hair":["brown","blond"]}</c>.
/// </summary>
public static class CategorySerialization
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// One shared read-only empty map is returned for all missing or bad input, so callers must not
    /// cast it and change it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Empty =
        new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>Serializes a category map; an empty map becomes null (no JSON written).</summary>
    public static string? Serialize(IReadOnlyDictionary<string, IReadOnlyList<string>>? categories)
    {
        // Null and empty maps both give null, which Deserialize turns back into an empty map.
        if (categories is not { Count: > 0 })
        {
            return null;
        }

        return JsonSerializer.Serialize(categories, Options);
    }

    /// <summary>Parses terse JSON back into a read-only category map; bad or empty input yields empty.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Deserialize(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return Empty;
        }

        try
        {
            // A JSON literal null deserializes to null instead of throwing, so it is handled
            // separately from the exception path.
            var raw = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json, Options);
            return raw is null ? Empty : raw.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value);
        }
        catch (JsonException)
        {
            // Only malformed JSON is absorbed; other exceptions still reach the caller.
            return Empty;
        }
    }
}
