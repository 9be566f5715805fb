namespace Valdazo.Data.Entities;

/// <summary>outgoing_metadata.upload_status — upload lifecycle; separate from generation progress.</summary>
public enum LocalUploadStatus
{
    /// <summary>
    /// FailedPermanent is kept apart from Failed so one can be retried and the other left alone.
    /// </summary>
    Pending, Uploading, Uploaded, Failed, FailedPermanent, Cancelled,
}
