namespace Valdazo.Services.Upload;

public sealed record UploadSettingsChange(UploadSettings Before, UploadSettings After)
{
    /// <summary>
    /// This is reference equality, so a rebuilt but equal connection list still counts as changed.
    /// </summary>
    public bool ConnectionsChanged => !ReferenceEquals(Before.Connections, After.Connections);

    /// <summary>
    /// True when the change came from a connection TEST rather than a saved-settings
    /// reload.
    /// </summary>
    public bool IsTestResult { get; init; }

    /// <summary>
    /// Test results swap the connection list without changing destinations, so they do not count as
    /// a destination change.
    /// </summary>
    public bool DestinationsChanged => ConnectionsChanged && !IsTestResult;

    public bool EngineSettingsChanged =>
        ConnectionsChanged
        || Before.SimultaneousUploads != After.SimultaneousUploads
        || Before.AutoUploadNewFiles != After.AutoUploadNewFiles;
}
