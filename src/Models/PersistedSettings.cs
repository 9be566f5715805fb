namespace Valdazo.Models;

/// <summary>
/// User settings kept between sessions; a part that is null was never saved and falls back to its
/// defaults.
/// </summary>
public record PersistedSettings
{
    public JobConfig? JobConfig { get; set; }
    public DreamstimeExportOptions? DreamstimeExport { get; set; }
    public PersistedUi? Ui { get; set; }
}
