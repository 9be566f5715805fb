/*
 * The states a file row can show, from queued to saved.
 */
namespace Valdazo.Models;

public enum FileRowStatus
{
    Queued,
    Uploading,
    Pending,
    Processing,
    Saved,
    Failed,
    Cancelled,
    SavedDbOnly,
}
