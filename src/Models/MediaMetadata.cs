namespace Valdazo.Models;

/// <summary>The title, description and keywords written into a file and kept in the catalog.</summary>
public sealed class MediaMetadata
{
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public IReadOnlyList<string> Keywords { get; init; } = [];
}
