using Valdazo.Data;
using Microsoft.EntityFrameworkCore;

namespace Valdazo.Services;

/// <summary>Thrown when a new run is presented for submission while one is already active for
/// the same folder. Carries the existing run id for the caller.</summary>
public sealed class RunAlreadyActiveException : System.InvalidOperationException
{
    /// <summary>
    /// The message embeds both values; callers can also read them back through the properties.
    /// </summary>
    public RunAlreadyActiveException(string folderPath, string existingRunId)
        : base($"A run is already active for folder '{folderPath}' (run {existingRunId}).")
    {
        FolderPath = folderPath;
        ExistingRunId = existingRunId;
    }

    public string FolderPath { get; }
    public string ExistingRunId { get; }
}
