/*
 * Mutable job settings record whose defaults are lengths of 150, 50 keywords, keywords at the End,
 * empty strings and not editorial.
 */
using System.Text.Json.Serialization;

namespace Valdazo.Models;

public record JobConfig
{
    public int TitleLength { get; set; } = 150;
    public int DescriptionLength { get; set; } = 150;
    public int KeywordsCount { get; set; } = 50;
    /// <summary>
    /// The converter makes JSON read and write KeywordsPosition by its name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public KeywordsPosition KeywordsPosition { get; set; } = KeywordsPosition.End;
    public string Country { get; set; } = "";
    public string City { get; set; } = "";
    public string ShootingDate { get; set; } = "";
    public string Clarification { get; set; } = "";
    public string AdditionalKeywordsText { get; set; } = "";
    public string AppendToDescription { get; set; } = "";
    public bool IsEditorial { get; set; } = false;
}
