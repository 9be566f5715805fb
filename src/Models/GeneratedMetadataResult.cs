/*
 * Immutable result holding generated title, description, keywords and optional categories.
 */
namespace Valdazo.Models;

public sealed record GeneratedMetadataResult(string Title, string Description, IReadOnlyList<string> Keywords, IReadOnlyDictionary<string, IReadOnlyList<string>>? Categories = null);
