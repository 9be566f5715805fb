namespace Valdazo.Services.Upload;

/// <summary>One step's verdict: finished, finished with something worth telling, stopped.</summary>
public enum ConnectionTestOutcome
{
    /// <summary>
    /// Ok and Warning let the test go on; Failed stops it.
    /// </summary>
    Ok,
    /// <summary>
    /// Finished, but not as intended.
    /// </summary>
    Warning,
    Failed,
}
