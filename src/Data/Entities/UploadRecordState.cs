namespace Valdazo.Data.Entities;

/// <summary>
/// Where one file stands within the upload to one stock.
/// </summary>
public enum UploadRecordState
{
    /// <summary>
    /// Queued is the default value, so a new record starts waiting for its turn.
    /// </summary>
    Queued,
    Uploading,
    Uploaded,
    Failed,
}
