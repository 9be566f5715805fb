namespace Valdazo.Models;

public record PersistedUi
{
    /// <summary>Language code; null until one is saved.</summary>
    public string? Language { get; set; }
    public bool IncludeFolderNameInCsvExport { get; set; }
    public bool ShowTrayIcon { get; set; } = true;
}
