namespace Valdazo.Models;

public record PersistedWindow
{
    /// <summary>Zero or less means no size was saved.</summary>
    public double Width { get; set; }
    public double Height { get; set; }
    public bool IsMaximized { get; set; }
}
