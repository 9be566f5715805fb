namespace Valdazo.Data.Entities;

/// <summary>outgoing_metadata.status — per-file outcome of an apply (written / failed).</summary>
public enum LocalApplyStatus
{
    /// <summary>
    /// The default value, zero, is Pending, so a row whose outcome was never set reads as not yet
    /// applied.
    /// </summary>
    Pending,
    Written,
    Failed,
    /// <summary>
    /// The metadata could not be kept in the file on disk but survives in the database.
    /// Not a failure.
    /// </summary>
    WrittenDbOnly,
    /// <summary>Replaced by a later edit of the same file.</summary>
    Superseded,
    /// <summary>Its run was cancelled before the result was applied.</summary>
    Cancelled,
}
