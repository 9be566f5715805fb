namespace Valdazo.Data.Entities;

/// <summary>generation_jobs.status — mirrors the server JobStatus so future remote sync stays straightforward.</summary>
public enum LocalServerJobStatus
{
    /// <summary>
    /// Keep in step with the server JobStatus; AwaitingUpload comes first here, unlike
    /// LocalRunStatus where Creating leads.
    /// </summary>
    AwaitingUpload, Pending, Processing, Completed, Failed, Cancelled,
}
