namespace Valdazo.Data.Entities;

/// <summary>generation_runs.status — mirrors the server RunStatus so future remote sync stays straightforward.</summary>
public enum LocalRunStatus
{
    /// <summary>
    /// Keep the member names and order in step with the server RunStatus so a later sync can map
    /// them one to one.
    /// </summary>
    Creating, AwaitingUpload, Committing, Processing, Completed, Failed, Cancelled,
}
