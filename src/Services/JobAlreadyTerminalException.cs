namespace Valdazo.Services;

/// <summary>
/// Thrown by RefreshUploadUrlAsync when the server responds 409 Conflict.
/// </summary>
public sealed class JobAlreadyTerminalException(string serverJobId)
    : Exception($"Server reported job {serverJobId} as already terminal.")
{
    /// <summary>
    /// Lets callers drop or mark the job locally without parsing the message.
    /// </summary>
    public string ServerJobId { get; } = serverJobId;
}
