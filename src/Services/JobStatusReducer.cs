using System.Text.Json;
using Valdazo.Data.Entities;
using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Folds a status poll's answer onto the local rows. The local enums mirror the server's status
/// names; a name this build does not know leaves the row as it was.
/// </summary>
public sealed class JobStatusReducer
{
    /// <summary>
    /// Stores the job's server status, its result as the JSON that ResultApplyService reads back,
    /// and its error. Returns whether anything changed.
    /// </summary>
    public bool ApplyJob(LocalJob job, GenerationJobStatusResponse response)
    {
        var status = Parse(response.Status, job.ServerStatus);
        var resultJson = response.Result is null ? job.ResultJson : JsonSerializer.Serialize(response.Result);
        // A string error is kept as its text; any other shape as its JSON.
        var error = response.Error?.ToString() ?? job.LastError;
        if (status == job.ServerStatus && resultJson == job.ResultJson && error == job.LastError)
            return false;

        job.ServerStatus = status;
        job.ResultJson = resultJson;
        job.LastError = error;
        job.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    /// <summary>Stores the run's server status. Returns whether it changed.</summary>
    public bool ApplyRun(LocalRun run, string serverStatus)
    {
        var status = Parse(serverStatus, run.Status);
        if (status == run.Status)
            return false;

        run.Status = status;
        run.LastActivityAt = DateTime.UtcNow;
        return true;
    }

    // Case-insensitive, unlike TolerantEnumConverter: the wire is not bound to the enum's casing.
    private static TEnum Parse<TEnum>(string? value, TEnum current) where TEnum : struct, Enum =>
        Enum.TryParse(value, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed) ? parsed : current;
}
